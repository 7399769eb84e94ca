/*
 * Tests drive HttpComponent against a local ProjectServer on a free port, the UnityWebRequestAsync
 * post helpers against a bare HttpListener, and two certificate handlers against a root
 * certificate and a self-signed one. Every async ETTask is pumped to completion with
 * Station.RunUntil, and GetResult then rethrows any failure into the test. Http must be called
 * after the server address is known: it writes that address into the config and then replaces the
 * scene's HttpComponent, so the new component reads the new address. Responses arrive through the
 * component's events, which the tests capture into locals.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace ET
{
    public class ProjectServerTests
    {
        /// <summary>Points the setting at url and gives the scene a new HttpComponent, which reads it as Init's did.</summary>
        private static HttpComponent Http(string url)
        {
            Station.Start();
            ConfigManager.LoadOrCreate().serverUrl = url;
            // The existing component is disposed before the new one is added, so the instance that
            // is returned was created after serverUrl was set.
            Game.Scene.GetComponent<HttpComponent>().Dispose();
            return Game.Scene.AddComponent<HttpComponent>();
        }

        private static void Run(ETTask task)
        {
            // RunUntil's result is asserted so that a pump that gives up fails the test here.
            // GetResult then rethrows a faulted task; this is how Assert.Throws around Run catches
            // request errors in the stopped-server test.
            Assert.True(Station.RunUntil(() => task.IsCompleted));
            task.GetResult();
        }

        [Fact]
        public void EachCallRaisesItsEventWithTheParsedAnswer()
        {
            using WebApplication server = ProjectServer.Start("http://127.0.0.1:0");
            // Port 0 lets the OS choose a free port, and server.Urls reports the address actually
            // bound.
            HttpComponent http = Http(server.Urls.First() + "/");
            AllProjectResponse all = null;
            SingleProjectResponse single = null;
            RegisterJobResponse job = null;
            InferenceResponse inference = null;
            // Each handler overwrites its local, so every assert reads the response to the Run
            // just before it.
            http.OnGetAllProject += r => all = r;
            http.OnGetSingleProject += r => single = r;
            http.OnRegisterJob += r => job = r;
            http.OnInference += r => inference = r;

            Run(http.GetAllProject());
            Assert.True(all.Result);
            Assert.Equal(new[] { "1 Fire fighter gear", "2 Hose check" }, all.Data.Select(p => p.ProjectId + " " + p.ProjectName));

            Run(http.GetSingleProject(2));
            SingleProjectData project = Assert.Single(single.Data);
            // A tuple compares five fields in one assert, and the failure message shows all of
            // them.
            Assert.Equal((12, "classification", 2, true, true), (project.Model.ModelId, project.Tool, project.StateId, project.IsRule, project.IsMultiLayers));
            Assert.Equal(new[] { 201 }, project.Documents);
            Assert.Equal(new[] { "docs/hose.pdf" }, project.DocumentPath);

            Run(http.RegisterJob("bob", 2, 2));
            // The first id is read rather than fixed, so the check only needs the server to hand
            // out consecutive ids for repeated registrations.
            int first = job.Data.JobId;
            Run(http.RegisterJob("bob", 2, 2));
            Assert.Equal(first + 1, job.Data.JobId);
            Assert.Equal($"job {first + 1} for bob, project 2, state 2", job.Message);
            Assert.False(string.IsNullOrEmpty(job.Data.Time));

            // Bottom row red, top row red, blue, blue (ARGB32 bytes): the readable copy must keep
            // size and colours through RenderTexture, Blit and ReadPixels.
            var texture = new Texture2D(3, 2, TextureFormat.ARGB32, false) { name = "probe" };
            byte[] red = { 255, 255, 0, 0 }, blue = { 255, 0, 0, 255 };
            texture.LoadRawTextureData(new[] { red, red, red, red, blue, blue }.SelectMany(p => p).ToArray());
            // The count taken here must be the same after Inference, so any texture Inference
            // makes for its readable copy has to be released before its task completes.
            ulong textures = Texture.nonStreamingTextureCount;
            Run(http.Inference(12, "classification", 2, job.Data.JobId, texture));
            Assert.Equal(textures, Texture.nonStreamingTextureCount);
            Assert.True(inference.Result);
            // Four red and two blue pixels out of six give R = 4·255/6 = 170 and B = 2·255/6 = 85.
            // G stays 0 and A stays 255. The file name comes from the texture's name, "probe".
            Assert.Equal($"model 12 (classification), job {first + 1}: probe.png 3x2, mean RGBA 170,0,85,255", inference.Message);
        }

        [Fact]
        public void WithTheServerStoppedNothingIsRaisedAndTheErrorIsLogged()
        {
            string url;
            // The server is disposed as soon as its address is known, so the URL points at a port
            // with nothing listening.
            using (WebApplication server = ProjectServer.Start("http://127.0.0.1:0"))
                url = server.Urls.First() + "/";
            HttpComponent http = Http(url);
            int raised = 0;
            http.OnGetAllProject += _ => raised++;
            http.OnGetSingleProject += _ => raised++;
            http.OnRegisterJob += _ => raised++;
            http.OnInference += _ => raised++;

            // A failed request fails the awaited call; no event is raised.
            foreach (ETTask call in new[] { http.GetAllProject(), http.GetSingleProject(1), http.RegisterJob("bob", 1, 1), http.Inference(11, "detection", 1, 1, new Texture2D(2, 2)) })
                Assert.Equal("request error: Cannot connect to destination host", Assert.Throws<Exception>(() => Run(call)).Message);
            // The count stays 0 because a failed request faults the task and raises no event.
            Assert.Equal(0, raised);

            // Fire and forget, as ET calls go: RegisterJob's error ends in the log.
            var log = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is redirected to capture the error log and is restored in finally,
            // even if the wait or an assert throws.
            Console.SetOut(log);
            try
            {
                // Coroutine() starts the task without awaiting it, so its exception can only
                // surface in the log.
                http.RegisterJob("bob", 1, 1).Coroutine();
                // RunUntil's result is not asserted here; the Assert.Contains below decides the
                // outcome.
                Station.RunUntil(() => log.ToString().Contains("request error"));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("[Error] System.Exception: request error: Cannot connect to destination host", log.ToString());
        }

        [Fact]
        public void TheOtherPostsSendTheirHeadersAndBodies()
        {
            Station.Start();
            // Binding a TcpListener to port 0 and then stopping it finds a free port for the
            // HttpListener prefix.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/upload/";
            free.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();

            (NameValueCollection headers, string body) Post(Func<UnityWebRequestAsync, ETTask> send)
            {
                // The listener starts waiting before the request is sent, so the incoming request
                // is not missed.
                Task<HttpListenerContext> received = listener.GetContextAsync();
                using UnityWebRequestAsync request = EntityFactory.CreateWithParent<UnityWebRequestAsync>(Game.Scene);
                ETTask sent = send(request);
                Assert.True(Station.RunUntil(() => received.IsCompleted));
                HttpListenerRequest got = received.Result.Request;
                string body = new StreamReader(got.InputStream).ReadToEnd();
                // The response is closed before Run(sent). Until then the client's request cannot
                // complete, and the pump would wait for nothing.
                received.Result.Response.Close();
                Run(sent);
                return (got.Headers, body);
            }
            // A new list is built for each post, so no request reuses another's sections.
            List<IMultipartFormSection> Files() => new List<IMultipartFormSection> { new MultipartFormFileSection("files", Encoding.ASCII.GetBytes("image bytes"), "a.png", "image/png") };

            var form = new WWWForm();
            form.AddField("user", "bob smith");
            var project = Post(r => r.PostProjectAsync(url, "Hose check", form));
            // WWWForm url-encodes the field, so the space in "bob smith" is sent as '+'.
            Assert.Equal(("Hose check", "application/x-www-form-urlencoded", "user=bob+smith"), (project.headers["Project-Name"], project.headers["Content-Type"], project.body));

            var multi = Post(r => r.PostMultiInferenceAsync(url, 2, 7, 1, Files()));
            // The arguments (2, 7, 1) become State-Id 2, Job-Id 7 and project_id 1. The headers
            // threshold 0.1 and split_text 0 are sent without being passed in.
            Assert.Equal("2 7 0.1 0 1", string.Join(" ", new[] { "State-Id", "Job-Id", "threshold", "split_text", "project_id" }.Select(h => multi.headers[h])));
            Assert.StartsWith("multipart/form-data", multi.headers["Content-Type"]);
            Assert.Contains("name=files; filename=a.png", multi.body);
            Assert.Contains("image bytes", multi.body);

            var upload = Post(r => r.PostUploadImagesAsync(url, "bob", 1, 2, 7, Files()));
            // The arguments ("bob", 1, 2, 7) map in order to userName, project_id, state_id and
            // job_id.
            Assert.Equal("bob 1 2 7", string.Join(" ", new[] { "userName", "project_id", "state_id", "job_id" }.Select(h => upload.headers[h])));
            Assert.Contains("image bytes", upload.body);
        }

        [Fact]
        public void TheCertificateHandlersAcceptOnlyACertificateWhoseChainBuilds()
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // This picks a machine root that is already valid and stays valid for at least another
            // month, so its chain builds while the test runs.
            byte[] trusted = store.Certificates.Cast<X509Certificate2>().First(c => c.NotBefore < DateTime.Now && c.NotAfter > DateTime.Now.AddMonths(1)).RawData;
            using var key = RSA.Create(2048);
            // This certificate is valid for today but signed by its own throwaway key, so no chain
            // to a root can be built.
            byte[] selfSigned = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).RawData;
            // BypassCertificate and the shared UnityWebRequestAsync handler must give the same
            // answers.
            foreach (CertificateHandler handler in new CertificateHandler[] { new BypassCertificate(), UnityWebRequestAsync.certificateHandler })
            {
                // Reflection is used because ValidateCertificate is not public on the handler.
                bool Accepts(byte[] data) => (bool)handler.GetType().GetMethod("ValidateCertificate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(handler, new object[] { data });
                Assert.True(Accepts(trusted));
                Assert.False(Accepts(selfSigned));
                // Bytes that do not parse as a certificate must also be rejected rather than
                // accepted.
                Assert.False(Accepts(new byte[] { 1, 2, 3 }));
            }
        }
    }
}

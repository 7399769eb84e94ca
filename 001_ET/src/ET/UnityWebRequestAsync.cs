/*
 * Wraps one UnityWebRequest per entity as an awaitable ETTask. Each request method creates a fresh
 * task, starts the request and returns the task. The registered update system then polls the
 * request each update until it finishes, and completes or fails the task. Setting isCancel fails
 * the task on the next update, and Dispose releases the request.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace ET
{
    /// <summary>
    /// Hooks the entity into the framework's update loop so that Update polls the active request.
    /// </summary>
    [ObjectSystem]
    public class UnityWebRequestUpdateSystem: UpdateSystem<UnityWebRequestAsync>
    {
        public override void Update(UnityWebRequestAsync self)
        {
            self.Update();
        }
    }
    
    public class UnityWebRequestAsync: Entity
    {
        /// <summary>
        /// Accepts a server certificate only if an X509 chain builds for it; unparsable bytes yield
        /// false.
        /// </summary>
        public class AcceptAllCertificate: CertificateHandler
        {
            protected override bool ValidateCertificate(byte[] certificateData)
            {
                try
                {
                    using (var certificate = new X509Certificate2(certificateData))
                    using (var chain = new X509Chain())
                    {
                        return chain.Build(certificate);
                    }
                }
                catch (CryptographicException)
                {
                    return false;
                }
            }
        }
        public static AcceptAllCertificate certificateHandler = new AcceptAllCertificate();

        public UnityWebRequest Request;
        public bool isCancel;
        /// <summary>
        /// Task returned by the latest request method. Each call replaces it, so an earlier
        /// caller's task is no longer completed by Update.
        /// </summary>
        public ETTask tcs;
        
        /// <summary>
        /// The early return prevents double disposal. Base disposal runs before the request is
        /// released and the cancel flag reset.
        /// </summary>
        public override void Dispose()
        {
            if (this.IsDisposed)
                return;

            base.Dispose();
            Request?.Dispose();
            Request = null;
            isCancel = false;
        }

        /// <summary>
        /// Download progress from 0 to 1, or 0 before any request exists.
        /// </summary>
        public float Progress
        {
            get
            {
                if (Request == null)
                    return 0;
                return Request.downloadProgress;
            }
        }

        public ulong ByteDownloaded
        {
            get
            {
                if (Request == null)
                    return 0;
                return Request.downloadedBytes;
            }
        }

        public void Update()
        {
            if (isCancel)
            {
                // Cancellation is checked before completion, so it wins even over a finished
                // request. Request.error is null for a request that has not failed.
                this.tcs.SetException(new Exception($"request error: {this.Request.error}"));
                return;
            }

            // Request must already have been set by a request method, because it is read here
            // without a null check.
            if (!Request.isDone)
                return;
            
            // Both network and HTTP errors surface as a non-empty error string and fail the task.
            if (!string.IsNullOrEmpty(Request.error))
            {
                this.tcs.SetException(new Exception($"request error: {this.Request.error}"));
                return;
            }
            
            // Success completes the task without a value; callers read the response from Request.
            this.tcs.SetResult();
        }

        public ETTask GetAsync(string url)
        {
            this.tcs = ETTask.Create(true);
            // Only spaces are percent-encoded, so "a b" becomes "a%20b" and other characters pass
            // through unchanged.
            url = url.Replace(" ", "%20");
            this.Request = UnityWebRequest.Get(url);
            this.Request.SendWebRequest();
            return this.tcs;
        }

        /// <summary>
        /// Posts a form with the project name in a Project-Name header.
        /// </summary>
        public ETTask PostProjectAsync(string url, string projectName, WWWForm form)
        {
            this.tcs = ETTask.Create(true);
            url = url.Replace(" ", "%20");
            this.Request = UnityWebRequest.Post(url, form);
            Request.SetRequestHeader("Project-Name", projectName);
            this.Request.SendWebRequest();
            return this.tcs;
        }

        /// <summary>
        /// Posts a JSON body as raw UTF-8 bytes and buffers the response so it can be read from
        /// Request.downloadHandler.
        /// </summary>
        public ETTask PostJsonAsync(string url, string json)
        {
            this.tcs = ETTask.Create(true);
            url = url.Replace(" ", "%20");
            var jsonToSend = new UTF8Encoding().GetBytes(json);
            this.Request = new UnityWebRequest(url, "POST");
            this.Request.uploadHandler = new UploadHandlerRaw(jsonToSend);
            this.Request.downloadHandler = new DownloadHandlerBuffer();
            Request.SetRequestHeader("Content-Type", "application/json");
            Request.SetRequestHeader("accept", "application/json");
            this.Request.SendWebRequest();
            return this.tcs;
        }

        /// <summary>
        /// Posts multipart sections with model, tool, state and job ids in headers, plus fixed
        /// threshold 0.1 and split_text 0 values.
        /// </summary>
        public ETTask PostInferenceAsync(string url, int modelId, string toolName, int stateId, int jobId, List<IMultipartFormSection> form)
        {
            this.tcs = ETTask.Create(true);
            url = url.Replace(" ", "%20");
            this.Request = UnityWebRequest.Post(url, form);
            Request.SetRequestHeader("Model-Id", modelId.ToString());
            Request.SetRequestHeader("Tool-Name", toolName);
            Request.SetRequestHeader("State-Id", stateId.ToString());
            Request.SetRequestHeader("Job-Id", jobId.ToString());
            Request.SetRequestHeader("threshold", "0.1");
            Request.SetRequestHeader("split_text", "0");
            this.Request.SendWebRequest();
            return this.tcs;
        }

        /// <summary>
        /// Like PostInferenceAsync, but sends a project_id header in place of the model and tool
        /// headers.
        /// </summary>
        public ETTask PostMultiInferenceAsync(string url, int stateId, int jobId, int projectId, List<IMultipartFormSection> form)
        {
            this.tcs = ETTask.Create(true);
            url = url.Replace(" ", "%20");
            this.Request = UnityWebRequest.Post(url, form);
            Request.SetRequestHeader("State-Id", stateId.ToString());
            Request.SetRequestHeader("Job-Id", jobId.ToString());
            Request.SetRequestHeader("threshold", "0.1");
            Request.SetRequestHeader("split_text", "0");
            Request.SetRequestHeader("project_id",projectId.ToString());
            this.Request.SendWebRequest();
            return this.tcs;
        }

        /// <summary>
        /// Posts multipart image sections, sending the user name and the project, state and job ids
        /// as headers.
        /// </summary>
        public ETTask PostUploadImagesAsync(string url, string userName, int projectId, int stateId, int jobId, List<IMultipartFormSection> form)
        {
            this.tcs = ETTask.Create(true);
            url = url.Replace(" ", "%20");
            this.Request = UnityWebRequest.Post(url, form);
            Request.SetRequestHeader("userName", userName);
            Request.SetRequestHeader("project_id", projectId.ToString());
            Request.SetRequestHeader("state_id", stateId.ToString());
            Request.SetRequestHeader("job_id", jobId.ToString());
            this.Request.SendWebRequest();
            return this.tcs;
        }
    }
}

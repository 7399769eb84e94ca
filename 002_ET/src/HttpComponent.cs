/*
 * Wraps the server's REST calls: four async methods each create a UnityWebRequestAsync under
 * Game.Scene and send a request to a URL built from the configured base URL. On a successful
 * transfer they deserialize the body into the matching response class and raise the matching
 * event. Failed transfers raise nothing. Parse errors are logged and rethrown to the awaiting
 * caller. Results reach callers only through the events, so handlers must be attached before the
 * call finishes, and Destroy drops every handler. The classes at the end map the server's
 * snake_case JSON keys onto properties.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace ET
{
    /// <summary>
    /// Forwards the entity system's awake call to HttpComponent.Awake, whose body is empty.
    /// </summary>
    [ObjectSystem]
    public class HttpComponentAwakeSystem : AwakeSystem<HttpComponent>
    {
        public override void Awake(HttpComponent self)
        {
            self.Awake();
        }
    }

    /// <summary>
    /// Forwards destruction to HttpComponent.Destroy, so event handlers are dropped when the
    /// component goes away.
    /// </summary>
    [ObjectSystem]
    public class HttpComponentDestroySystem : DestroySystem<HttpComponent>
    {
        public override void Destroy(HttpComponent self)
        {
            self.Destroy();
        }
    }

    public class HttpComponent: Entity
    {
        //server urls
        private static string ServerUrl => ConfigManager.LoadOrCreate().serverUrl;

        /// <summary>
        /// ServerUrl is read when each field is initialized, so these strings keep the base URL in
        /// effect when the component is constructed.
        /// </summary>
        private readonly string _allProjectUrl = Path.Combine(ServerUrl, "sol_server/project/all_projects");
        /// <summary>
        /// {0} is a format placeholder that GetSingleProject fills with the project id; for
        /// example, id 7 gives a URL ending in project/7.
        /// </summary>
        private readonly string _singleProjectUrl = Path.Combine(ServerUrl, "sol_server/project/{0}");
        private readonly string _registerJobUrl = Path.Combine(ServerUrl, "sol_server/job/trigger");
        private readonly string _inferenceUrl = Path.Combine(ServerUrl, "sol_server/inference");

        //delegate
        public event Action<AllProjectResponse> OnGetAllProject;
        public event Action<SingleProjectResponse> OnGetSingleProject;
        public event Action<RegisterJobResponse> OnRegisterJob;
        public event Action<InferenceResponse> OnInference;

        public void Awake()
        {

        }

        public void Destroy()
        {
            // Clearing the events drops every handler, so a request still in flight finishes
            // without calling anyone.
            OnGetAllProject = null;
            OnGetSingleProject = null;
            OnRegisterJob = null;
            OnInference = null;
        }

        public async ETTask GetAllProject()
        {
            // The request entity is a child of Game.Scene rather than of this component, and the
            // using block disposes it after the response is handled, even when an exception is
            // rethrown.
            using (UnityWebRequestAsync webRequestAsync = EntityFactory.CreateWithParent<UnityWebRequestAsync>(Game.Scene))
            {
                await webRequestAsync.GetAsync(_allProjectUrl);

                // Only Result.Success is processed; connection and HTTP errors raise no event, and
                // this method logs nothing for them.
                if (webRequestAsync.Request.result == UnityWebRequest.Result.Success)
                {
                    var response = webRequestAsync.Request.downloadHandler.text;
                    Debug.Log("GetAllProject Success: " + response);
                    try
                    {
                        // A null result skips the event. A malformed body throws, is logged, and
                        // is rethrown so the awaiting caller sees it.
                        var projectData = JsonHelper.Deserialize<AllProjectResponse>(response);
                        if (projectData != null)
                        {
                            OnGetAllProject?.Invoke(projectData);
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e);
                        throw;
                    }
                }
            }
        }

        public async ETTask GetSingleProject(int projectId)
        {
            // For example, projectId 12 turns the template into a URL ending in project/12.
            var url = string.Format(_singleProjectUrl, projectId);
            using (UnityWebRequestAsync webRequestAsync = EntityFactory.CreateWithParent<UnityWebRequestAsync>(Game.Scene))
            {
                await webRequestAsync.GetAsync(url);

                if (webRequestAsync.Request.result == UnityWebRequest.Result.Success)
                {
                    var response = webRequestAsync.Request.downloadHandler.text;
                    Debug.Log("GetSingleProject Success: " + response);
                    try
                    {
                        var projectData = JsonHelper.Deserialize<SingleProjectResponse>(response);
                        if (projectData != null)
                        {
                            OnGetSingleProject?.Invoke(projectData);
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e);
                        throw;
                    }
                }
            }
        }

        public async ETTask RegisterJob(string userName, int projectId, int stateId)
        {
            // The anonymous object's member names become the JSON keys; userName "a", projectId 3
            // and stateId 5 serialize to {"user_name":"a","project_id":3,"state_id":5}.
            var data = new
            {
                user_name = userName,
                project_id = projectId,
                state_id = stateId,
            };
            var jsonData = JsonConvert.SerializeObject(data);
            using (UnityWebRequestAsync webRequestAsync = EntityFactory.CreateWithParent<UnityWebRequestAsync>(Game.Scene))
            {
                // Unlike the two GET calls, a failed transfer here is logged with the request's
                // error text.
                await webRequestAsync.PostJsonAsync(_registerJobUrl, jsonData);

                if (webRequestAsync.Request.result == UnityWebRequest.Result.Success)
                {
                    var response = webRequestAsync.Request.downloadHandler.text;
                    Debug.Log("RegisterJob Success: " + response);
                    try
                    {
                        var jobData = JsonHelper.Deserialize<RegisterJobResponse>(response);
                        if (jobData != null)
                        {
                            OnRegisterJob?.Invoke(jobData);
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e);
                        throw;
                    }
                }
                else
                {
                    Debug.LogError("RegisterJob Failed: " + webRequestAsync.Request.error);
                }
            }
        }

        /// <summary>
        /// Uploads the texture as a PNG in the multipart field "files" and passes the model, tool,
        /// state and job values to PostInferenceAsync together with the form.
        /// </summary>
        public async ETTask Inference(int modelId, string toolName, int stateId, int jobId, Texture2D texture)
        {
            using (var webRequestAsync = EntityFactory.CreateWithParent<UnityWebRequestAsync>(Game.Scene))
            {
                // 創建表單
                var form = new List<IMultipartFormSection>();

                // EncodeToPNG needs a readable texture, so a readable RGBA32 copy is made first;
                // this also works for sources that are not readable themselves.
                var readable = ConvertToReadable(texture);

                var imgBytesPng = readable.EncodeToPNG();
                // Only the PNG bytes are needed after encoding, so the copy is destroyed right
                // away; without this, each call would leave one texture alive.
                UnityEngine.Object.Destroy(readable);
                // The upload's file name is the texture name plus .png; a texture named frame is
                // sent as frame.png.
                form.Add(new MultipartFormFileSection("files", imgBytesPng, texture.name + ".png", "image/png"));

                await webRequestAsync.PostInferenceAsync(_inferenceUrl, modelId, toolName, stateId, jobId, form);
                if (webRequestAsync.Request.result == UnityWebRequest.Result.Success)
                {
                    var response = webRequestAsync.Request.downloadHandler.text;
                    Debug.Log("Inference Success: " + response);
                    try
                    {
                        var inferenceData = JsonHelper.Deserialize<InferenceResponse>(response);
                        // Unlike the other calls, this event is raised even when deserialization
                        // returns null, so handlers must accept a null response.
                        OnInference?.Invoke(inferenceData);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Makes a CPU-readable RGBA32 copy of a texture by drawing it into a pooled render target
        /// and reading the pixels back. The caller owns the returned texture and must destroy it.
        /// Null input is logged and returns null.
        /// </summary>
        public static Texture2D ConvertToReadable(Texture2D source)
        {
            if (source == null)
            {
                Debug.LogError("來源貼圖為 null");
                return null;
            }

            // 創建臨時 RenderTexture
            RenderTexture tmp = RenderTexture.GetTemporary(
                source.width, source.height, 0,
                RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);

            // Blit draws on the GPU, so the source does not have to be readable itself.
            Graphics.Blit(source, tmp); // 將資料複製進 RenderTexture（會轉格式）

            // 從 RenderTexture 讀取成功的 Texture2D
            RenderTexture previous = RenderTexture.active;
            // ReadPixels reads from whichever render texture is active, so tmp is made active here
            // and the previous target is put back afterwards.
            RenderTexture.active = tmp;

            Texture2D readableTexture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
            readableTexture.ReadPixels(new Rect(0, 0, tmp.width, tmp.height), 0, 0);
            // ReadPixels fills only the CPU-side pixels; Apply uploads them to the GPU copy.
            readableTexture.Apply();

            RenderTexture.active = previous;
            // Temporary render textures come from a pool, so each GetTemporary needs a matching
            // ReleaseTemporary or the pool keeps growing.
            RenderTexture.ReleaseTemporary(tmp);

            return readableTexture;
        }
    }

    /// <summary>
    /// One entry per project in AllProjectResponse.Data.
    /// </summary>
    public class AllProjectData
    {
        /// <summary>
        /// JsonProperty maps the server's snake_case keys to these properties, for example
        /// project_id to ProjectId.
        /// </summary>
        [JsonProperty("project_id")]
        public int ProjectId { get; set; }

        [JsonProperty("project_name")]
        public string ProjectName { get; set; }
    }

    public class SingleProjectData
    {
        [JsonProperty("document_path")]
        public List<string> DocumentPath { get; set; }

        [JsonProperty("documents")]
        public List<int> Documents { get; set; }

        [JsonProperty("is_multi_layers")]
        public bool IsMultiLayers { get; set; }

        [JsonProperty("is_rule")]
        public bool IsRule { get; set; }

        [JsonProperty("model")]
        public SingleProjectModelData Model { get; set; }

        [JsonProperty("state_id")]
        public int StateId { get; set; }

        [JsonProperty("tool")]
        public string Tool { get; set; }
    }

    public class SingleProjectModelData
    {
        [JsonProperty("model_id")]
        public int ModelId { get; set; }
    }

    public class RegisterJobData
    {
        [JsonProperty("job_id")]
        public int JobId { get; set; }
        /// <summary>
        /// Time is kept as the raw string and is not parsed here.
        /// </summary>
        [JsonProperty("time")]
        public string Time { get; set; }
    }

    /// <summary>
    /// Every response class shares the same data, message and result envelope and differs only in
    /// the type of data: a list for the two project calls and a single object for the job and
    /// inference calls.
    /// </summary>
    public class AllProjectResponse
    {
        [JsonProperty("data")]
        public List<AllProjectData> Data { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("result")]
        public bool Result { get; set; }
    }

    public class SingleProjectResponse
    {
        [JsonProperty("data")]
        public List<SingleProjectData> Data { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("result")]
        public bool Result { get; set; }
    }

    public class RegisterJobResponse
    {
        [JsonProperty("data")]
        public RegisterJobData Data { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("result")]
        public bool Result { get; set; }
    }

    public class InferenceResponse
    {
        [JsonProperty("data")]
        public InferenceData Data { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("result")]
        public bool Result { get; set; }
    }
}

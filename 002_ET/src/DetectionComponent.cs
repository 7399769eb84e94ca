/*
 * DetectionComponent holds the scene's detection state: a test texture loaded on Awake, the
 * SocketComponent looked up on Start, the latest texture handed in and the latest rectangle
 * response. SendDetectionRequest stores the texture and reports whether the socket component is
 * present. Inference, DrawRectangles and FinishStage pass their data on to subscribers through
 * events. Destroy frees the stored texture, releases the held response and drops every subscriber.
 */
using System;
using UnityEngine;

namespace ET
{
    /// <summary>
    /// 辨識組件
    /// </summary>
    public class DetectionComponent : Entity
    {
        /// <summary>
        /// Socket 收到訊息
        /// </summary>
        public event Action<SocketInferenceResult> OnReceiveMessage;

        /// <summary>
        /// 繪製框框
        /// </summary>
        public event Action<RectangleResponse> OnDrawRectangles;

        /// <summary>
        /// 生成 20 期
        /// </summary>
        public event Action OnFinishStage;

        /// <summary>
        /// Socket 組件
        /// </summary>
        private SocketComponent _socketComponent;

        /// <summary>
        /// Socket 傳送結果
        /// </summary>
        private Texture2D _texture;

        /// <summary>
        /// 測試結果
        /// </summary>
        private Texture2D _testTexture;

        /// <summary>
        /// Socket 回覆結果
        /// </summary>
        private RectangleResponse _rectangleResponse;

        public void Awake()
        {
            // Resources.Load returns null when no Texture2D exists at this path in a Resources
            // folder.
            _testTexture = Resources.Load<Texture2D>("Texture/test7");
        }

        public void Start()
        {
            // Until Start has run this field is null, so SendDetectionRequest returns false.
            _socketComponent = Game.Scene.GetComponent<SocketComponent>();
        }

        public void Destroy()
        {
            // Unity's bool test on an Object is false for null and also for an already destroyed
            // object.
            if (_texture)
            {
                UnityEngine.Object.Destroy(_texture);
                _texture = null;
            }

            _rectangleResponse?.Release();

            _socketComponent = null;
            _rectangleResponse = null;
            OnReceiveMessage = null;
            OnDrawRectangles = null;
            OnFinishStage = null;
        }

        /// <summary>
        /// 傳送辨識請求
        /// </summary>
        /// <param name="texture"></param>
        public bool SendDetectionRequest(Texture2D texture)
        {
            // Without a socket component the texture is not stored.
            if (_socketComponent == null)
                return false;

            // Only the latest texture is kept; each call overwrites the previous reference.
            _texture = texture;

            return true;
        }

        private void Inference(SocketInferenceResult response)
        {
            // A null response counts as a failed receive: the user gets an OK box asking them to
            // check the network connection or server state, and no event is raised.
            if (response == null)
            {
                UIMessageBoxComponent.Instance.Show_OK("接收資料失敗，請檢查網路連線或伺服器狀態。");
                return;
            }

            ReceiveMessage(response);
        }

        /// <summary>
        /// 收到Socket訊息
        /// </summary>
        /// <param name="response"></param>
        private void ReceiveMessage(SocketInferenceResult response)
        {
            OnReceiveMessage?.Invoke(response);
        }

        /// <summary>
        /// 繪製鹽霧矩形
        /// </summary>
        /// <param name="response"></param>
        private void DrawRectangles(RectangleResponse response)
        {
            // The previous response is released before the new one is stored, so only one response
            // is held at a time.
            _rectangleResponse?.Release();
            _rectangleResponse = response;
            OnDrawRectangles?.Invoke(_rectangleResponse);
        }

        /// <summary>
        /// 收完生成 20 選訊息
        /// </summary>
        private void FinishStage()
        {
            OnFinishStage?.Invoke();
        }
    }
}

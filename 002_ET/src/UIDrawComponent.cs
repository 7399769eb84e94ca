/*
 * Drives a video-inference screen: frames and tracking lists arrive from the SocketComponent, are
 * decoded into a texture and pooled list rows, and user actions are sent back as control packets
 * built from one shared JObject template. Awake wires the UI, the pools and the overlay material,
 * Start subscribes to incoming messages, and Destroy undoes both. Update runs a mouse-driven
 * three-step capture of points A, B and C on the image while ABC setting is active; the settings
 * panel's OK button then confirms the points and the zone widths and sends them. Every button
 * handler mutates the template and resends it whole, so each packet carries all flags set so far.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ET
{
    public class UIDrawComponent : Entity
    {
        /// <summary>
        /// Only the initial size of the texture created in Drawing; LoadImage then resizes it to
        /// whatever image the server sent.
        /// </summary>
        private readonly Vector2 _defaultTextureSize = new Vector2(1280, 720);

        /// <summary>
        /// 控制封包模板
        /// </summary>
        private readonly JObject _controlData = new JObject()
        {
            ["MessageType"] = "Control",
            ["IsEnable_Inference"] = false,
            ["IsEnable_Detect_InOut"] = false,
            ["Delete_Detect_InOut_Zone"] = false
        };

        /// <summary>
        /// Created once on the first received frame and reused for every later frame; destroyed in
        /// Destroy.
        /// </summary>
        private Texture2D      _texture;
        private RawImage       _rawImage;
        private GameObject     _warningFrame;
        /// <summary>
        /// Each pool wraps a template object and its parent; ReceiveMessage resets a pool and then
        /// calls Get once per row, so the rows shown match the latest message.
        /// </summary>
        private UIObjectPool   _boxPool;
        private UIObjectPool   _fireFighterPool;
        private UIObjectPool   _otherPool;
        private UIObjectPool   _detectInPool;
        private UIObjectPool   _detectOutPool;
        /// <summary>
        /// Settings panel; its CanvasGroup is toggled to show or hide it, and it holds the zone
        /// inputs and the ABC, width and delete buttons.
        /// </summary>
        private ReferenceCollector _groupSetting;

        #region UI按鈕.輸入匡

        private ButtonClick_Trigger _openSettingButton;
        private ButtonClick_Trigger _startRecognitionButton;
        private ButtonClick_Trigger _stopRecognitionButton;
        private ButtonClick_Trigger _startDetectButton;
        private ButtonClick_Trigger _stopDetectButton;
        private ButtonClick_Trigger _deleteDetectButton;
        private ButtonClick_Trigger _settingDetectAreaPointAbcButton;
        private ButtonClick_Trigger _settingDetectAreaWidthButton;
        private ButtonClick_Trigger _settingOkayButton;
        private ButtonClick_Trigger _filterDetectButton1;
        private ButtonClick_Trigger _filterDetectButton2;
        private ButtonClick_Trigger _filterDetectButton3;
        private ButtonClick_Trigger _filterDetectButton4;
        private TMP_InputField _zoneInAInputField;
        private TMP_InputField _zoneInBInputField;
        private TMP_InputField _zoneOutAInputField;
        private TMP_InputField _zoneOutBInputField;

        #endregion
        
        #region 畫面顯示Shader與材質

        /// <summary>
        /// Replaced in Awake by the shader from the reference collector; Awake builds the material
        /// below from it.
        /// </summary>
        [SerializeField] private Shader _customLineProjectionOverlayDtoCPerpendicularWithRectsShader;
        /// <summary>
        /// Assigned to the raw image in Awake; receives the _A, _B, _C, _TexSize, _ShowDCArrow,
        /// _ShowRects and rect-height uniforms from every handler in this class.
        /// </summary>
        private Material _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial;
        /// <summary>
        /// Taken from the reference collector rather than created here; only OnConfigLoaded writes
        /// to it.
        /// </summary>
        private Material _customRawImageBorderFramePixelThicknessMaterial;
        
        #endregion

        private SocketComponent _socketComponent;

        #region 偵測用

        /// <summary>
        /// True from the ABC button until the settings OK confirms; while true, Update captures
        /// mouse input as points.
        /// </summary>
        private bool _isSettingDetectAreaPointAbc;
        /// <summary>
        /// Pixel coordinates come from RawImage.TryGetPixel; the z component is a done flag (0 =
        /// still being placed, 1 = fixed), and (-100,-100,0) marks an unset point outside the
        /// texture.
        /// </summary>
        private Vector3Int _pixelPositionA;
        private Vector3Int _pixelPositionB;
        private Vector3Int _pixelPositionC;
        /// <summary>
        /// Copies taken when each point is fixed in Update; they survive
        /// BtnClick_ConfirmDetectAreaPointABC zeroing the working points, so width editing can
        /// still draw the last confirmed line.
        /// </summary>
        private Vector3Int _pixelCachePositionA;
        private Vector3Int _pixelCachePositionB;
        private Vector3Int _pixelCachePositionC;
        /// <summary>
        /// Set by the width button once ABC exists; BtnClick_SettingOkay reads it to decide whether
        /// to confirm and send the zone widths.
        /// </summary>
        private bool _isSettingDetectAreaWidth;

        #endregion

        #region 生命週期

        public void Awake()
        {
            // The ReferenceCollector on the parent UI's GameObject is the lookup root for every
            // named child used below.
            var rc = GetParent<UI>().GameObject.GetComponent<ReferenceCollector>();
            _rawImage = rc.gameObject.GetComponentInChildren<RawImage>();

            #region 物件池生成

            // BoxFrame is hidden because it serves only as the template the box pool copies.
            var boxFrame = rc.Get<GameObject>("BoxFrame");
            boxFrame.SetActive(false);
            _boxPool = new UIObjectPool(boxFrame, boxFrame.transform.parent);

            var rc_groupFireFighter = rc.Get<ReferenceCollector>("Group_FireFighters");
            var groupFireFighter = rc_groupFireFighter.Get<ReferenceCollector>("Member");
            _fireFighterPool = new UIObjectPool(groupFireFighter.gameObject, groupFireFighter.transform.parent);

            var rc_groupOther = rc.Get<ReferenceCollector>("Group_Other");
            var groupOther = rc_groupOther.Get<GameObject>("Member");
            // The warning frame sits in the Other group and is toggled in ReceiveMessage by
            // whether any Other targets were reported.
            _warningFrame = rc_groupOther.Get<GameObject>("WaringFrame");
            _otherPool = new UIObjectPool(groupOther, groupOther.transform.parent);

            var rc_groupDetectIn = rc.Get<ReferenceCollector>("Group_DetectIn");
            var groupDetectIn = rc_groupDetectIn.Get<ReferenceCollector>("Member");
            _detectInPool = new UIObjectPool(groupDetectIn.gameObject, groupDetectIn.transform.parent);

            var rc_groupDetectOut = rc.Get<ReferenceCollector>("Group_DetectOut");
            var groupDetectOut = rc_groupDetectOut.Get<ReferenceCollector>("Member");
            _detectOutPool = new UIObjectPool(groupDetectOut.gameObject, groupDetectOut.transform.parent);

            #endregion

            #region 按鈕事件掛載

            //設定介面
            _groupSetting = rc.Get<ReferenceCollector>("Group_Setting");
            _openSettingButton = rc.Get<ButtonClick_Trigger>("Btn_OpenSetting");
            _settingOkayButton = _groupSetting.Get<ButtonClick_Trigger>("Btn_SettingOkay");
            _settingDetectAreaPointAbcButton = _groupSetting.Get<ButtonClick_Trigger>("Btn_SettingDetectAreaPointABC");
            _settingDetectAreaWidthButton = _groupSetting.Get<ButtonClick_Trigger>("Btn_SettingDetectAreaWidth");
            _zoneInAInputField = _groupSetting.Get<TMP_InputField>("InputField_ZoneInA");
            _zoneInBInputField = _groupSetting.Get<TMP_InputField>("InputField_ZoneInB");
            _zoneOutAInputField = _groupSetting.Get<TMP_InputField>("InputField_ZoneOutA");
            _zoneOutBInputField = _groupSetting.Get<TMP_InputField>("InputField_ZoneOutB");
            _deleteDetectButton = _groupSetting.Get<ButtonClick_Trigger>("Btn_DeleteDetect");

            //偵測介面
            _startRecognitionButton = rc.Get<ButtonClick_Trigger>("Btn_StartRecognition");
            _stopRecognitionButton = rc.Get<ButtonClick_Trigger>("Btn_StopRecognition");
            _startDetectButton = rc.Get<ButtonClick_Trigger>("Btn_StartDetect");
            _stopDetectButton = rc.Get<ButtonClick_Trigger>("Btn_StopDetect");
            _filterDetectButton1 = rc.Get<ButtonClick_Trigger>("Btn_FilterDetect_1");
            _filterDetectButton2 = rc.Get<ButtonClick_Trigger>("Btn_FilterDetect_2");
            _filterDetectButton3 = rc.Get<ButtonClick_Trigger>("Btn_FilterDetect_3");
            _filterDetectButton4 = rc.Get<ButtonClick_Trigger>("Btn_FilterDetect_4");
            
            // The material's shader is fetched by name here, so the serialized field's value is
            // replaced before the material is created.
            _customLineProjectionOverlayDtoCPerpendicularWithRectsShader = rc.Get<Shader>("CustomLineProjectionOverlayDtoCPerpendicularWithRects");
            _customRawImageBorderFramePixelThicknessMaterial = rc.Get<Material>("CustomRawImageBorderFramePixelThickness");

            //介面開關
            _openSettingButton.onClick.AddListener(BtnClick_OpenSetting);
            _settingOkayButton.onClick.AddListener(BtnClick_SettingOkay);

            //伺服器控制
            _startRecognitionButton.onClick.AddListener(BtnClick_StartRecognition);
            // Each server-control handler writes into _controlData and sends it through
            // _socketComponent, which Start assigns; these listeners are registered before that
            // subscription happens.
            _stopRecognitionButton.onClick.AddListener(BtnClick_StopRecognition);
            _startDetectButton.onClick.AddListener(BtnClick_StartDetect);
            _stopDetectButton.onClick.AddListener(BtnClick_StopDetect);
            _deleteDetectButton.onClick.AddListener(BtnClick_DeleteDetect);
            _settingDetectAreaPointAbcButton.onClick.AddListener(BtnClick_SettingDetectAreaPointAbc);
            _settingDetectAreaWidthButton.onClick.AddListener(BtnClick_SettingDetectAreaWidth);
            _zoneInAInputField.onValueChanged.AddListener(ZoneInAInputFieldValueChanged);
            _zoneInBInputField.onValueChanged.AddListener(ZoneInBInputFieldValueChanged);
            _zoneOutAInputField.onValueChanged.AddListener(ZoneOutAInputFieldValueChanged);
            _zoneOutBInputField.onValueChanged.AddListener(ZoneOutBInputFieldValueChanged);
            _filterDetectButton1.onClick.AddListener(BtnClick_FilterDetect_ShowAll);
            _filterDetectButton2.onClick.AddListener(BtnClick_FilterDetect_ShowFireFighterOnly);
            _filterDetectButton3.onClick.AddListener(BtnClick_FilterDetect_ShowFireFighterAndNumber);
            _filterDetectButton4.onClick.AddListener(BtnClick_FilterDetect_ShowFireFighterAndInvalidEquipment);

            #endregion

            // Paired with the removal in Destroy so the config event keeps no reference to a
            // destroyed component.
            ConfigManager.OnConfigLoaded += OnConfigLoaded;
            
            //初始化設定介面
            _groupSetting.GetComponent<CanvasGroup>().SetEnable(false);

            //清除ABC點座標
            _pixelPositionA = new Vector3Int(-100, -100, 0);
            // A and B start off-image at (-100,-100) with z = 0, the same reset state
            // BtnClick_SettingDetectAreaPointAbc restores.
            _pixelPositionB = new Vector3Int(-100, -100, 0);
            _pixelPositionC = new Vector3Int(-100, -100, 0);

            //默認材質設定
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial = new Material(_customLineProjectionOverlayDtoCPerpendicularWithRectsShader);
            // Uniforms are pushed only when the raw image already has a texture; otherwise Drawing
            // sets _TexSize on the first frame and the point handlers set _A, _B, _C later.
            _rawImage.material = _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial;
            if (_rawImage.texture != null)
            {
                // Keeps the displayed image at the texture's proportions, e.g. 1280x720 gives
                // 1.777...
                _rawImage.GetComponent<AspectRatioFitter>().aspectRatio = (float)_rawImage.texture.width / _rawImage.texture.height;
                _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_TexSize", new Vector4(_rawImage.texture.width, _rawImage.texture.height, 0, 0));
                _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetFloat("_ShowDCArrow", 0);
                _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetFloat("_ShowRects", 0);
                _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_A", new Vector4(_pixelPositionA.x, _pixelPositionA.y, 0, 0));
                _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_B", new Vector4(_pixelPositionB.x, _pixelPositionB.y, 0, 0));
                _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_C", new Vector4(_pixelPositionC.x, _pixelPositionC.y, 0, 0));
            }
        }
        
        public void Start()
        {
            // The socket component is looked up on the scene; if it is absent no messages are
            // received.
            _socketComponent = Game.Scene.GetComponent<SocketComponent>();
            if (_socketComponent != null)
            {
                _socketComponent.OnReceiveMessage += ReceiveMessage;
            }
        }

        /// <summary>
        /// Unsubscribes, empties the pools and destroys the overlay material and the decoded
        /// texture, which this class created with new.
        /// </summary>
        public void Destroy()
        {
            if (_socketComponent != null)
            {
                _socketComponent.OnReceiveMessage -= ReceiveMessage;
                _socketComponent = null;
            }
            
            _boxPool?.Clear();
            _fireFighterPool?.Clear();
            _otherPool?.Clear();
            _detectInPool?.Clear();
            _detectOutPool?.Clear();
            _rawImage = null;
            _boxPool = null;
            _fireFighterPool = null;
            _otherPool = null;
            _detectInPool = null;
            _detectOutPool = null;
            UnityEngine.Object.Destroy(_customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial);
            UnityEngine.Object.Destroy(_texture);
            
            ConfigManager.OnConfigLoaded -= OnConfigLoaded;
        }

        public void Update()
        {
            // Point capture is a state machine keyed on each point's z flag: A is fixed on press,
            // B follows the held mouse and is fixed on release, then C follows a second drag and
            // is fixed on release.
            if (_isSettingDetectAreaPointAbc)
            {
                // Only a fresh press sets A, so a mouse already held down when capture starts does
                // not place it.
                if (_pixelPositionA.z == 0 && Input.GetMouseButtonDown(0))
                {
                    //設定A點
                    if (_rawImage.TryGetPixel(Input.mousePosition, out var pixelInt, out var pixelFloat))
                    {
                        // A is stored with z = 1 at once, and its cached copy is set in the same
                        // assignment.
                        _pixelCachePositionA = _pixelPositionA = new Vector3Int(pixelInt.x, pixelInt.y, 1);
                        _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_A", new Vector4(_pixelPositionA.x, _pixelPositionA.y, 0, 0));
                        // B is moved onto A so the drawn segment starts with zero length until the
                        // drag updates B.
                        _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_B", new Vector4(_pixelPositionA.x, _pixelPositionA.y, 0, 0));
                        // The logged y is flipped with height - 1 - y, the same flip used for
                        // Points_ABC; with height 720, pixel row 0 is logged as 719.
                        Debug.Log($"PixelPositionA:({pixelInt.x},{_rawImage.texture.height - 1 - pixelInt.y})");
                    }
                }
                else if (_pixelPositionA.z != 0 && _pixelPositionB.z == 0)
                {
                    // While held, B tracks the cursor every frame with z = 0; the release branch
                    // then fixes it.
                    if (Input.GetMouseButton(0))
                    {
                        //設定B點
                        if (_rawImage.TryGetPixel(Input.mousePosition, out var pixelInt, out var pixelFloat))
                        {
                            _pixelPositionB = new Vector3Int(pixelInt.x, pixelInt.y, 0);
                            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_B", new Vector4(_pixelPositionB.x, _pixelPositionB.y, 0, 0));
                            Debug.Log($"PixelPositionB:({pixelInt.x},{_rawImage.texture.height - 1 - pixelInt.y})");
                        }
                    }
                    else if (Input.GetMouseButtonUp(0))
                    {
                        // In the release frame GetMouseButton is false, so this branch runs once
                        // and moves the machine on to C.
                        _pixelPositionB.z = 1;
                        _pixelCachePositionB = _pixelPositionB;
                    }
                }
                else if (_pixelPositionB.z != 0 && _pixelPositionC.z == 0)
                {
                    // C is placed with a new press-and-drag after B is fixed; releasing ends the
                    // capture.
                    if (Input.GetMouseButton(0))
                    {
                        //設定C點
                        if (_rawImage.TryGetPixel(Input.mousePosition, out var pixelInt, out var pixelFloat))
                        {
                            _pixelPositionC = new Vector3Int(pixelInt.x, pixelInt.y, 0);

                            // t is the scalar projection of AC onto AB, with 0 at A and 1 at B;
                            // Epsilon keeps the division defined when A and B coincide.
                            Vector2 dirAB = new Vector2(_pixelPositionB.x - _pixelPositionA.x, _pixelPositionB.y - _pixelPositionA.y);
                            Vector2 dirAC = new Vector2(_pixelPositionC.x - _pixelPositionA.x, _pixelPositionC.y - _pixelPositionA.y);
                            float dot = Vector2.Dot(dirAC, dirAB);
                            float length = Vector2.Dot(dirAB, dirAB) + Mathf.Epsilon;
                            float t = dot / length;

                            //若C點在線段外，先校正C點至線段上，以利後續運算
                            if (t < 0f || t > 1f)
                            {
                                // When the projection falls beyond the segment, C is slid parallel
                                // to AB so its foot lands on the nearest endpoint while its
                                // perpendicular offset is kept. Example: A=(0,0), B=(10,0),
                                // C=(15,4) gives t=1.5, projection (15,0), offset (0,4), so C
                                // becomes (10,4).
                                Vector2Int projectPixelIntC = new Vector2Int((int)(_pixelPositionA.x + dirAB.x * t), (int)(_pixelPositionA.y + dirAB.y * t));
                                Vector2Int correctionVector = new Vector2Int(_pixelPositionC.x - projectPixelIntC.x, _pixelPositionC.y - projectPixelIntC.y);
                                // Casting to int truncates, so the corrected C can differ by a
                                // pixel from the exact geometric result.
                                Vector2Int newPixelIntC = new Vector2Int((int)(_pixelPositionA.x + dirAB.x * Mathf.Clamp(t, 0f, 1f)), (int)(_pixelPositionA.y + dirAB.y * Mathf.Clamp(t, 0f, 1f))) + correctionVector;
                                _pixelPositionC = new Vector3Int(newPixelIntC.x, newPixelIntC.y, 0);
                            }

                            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_C", new Vector4(_pixelPositionC.x, _pixelPositionC.y, 0, 0));
                            // Turns on the shader's D-to-C arrow once C has a position.
                            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetFloat("_ShowDCArrow", 1);
                            Debug.Log($"PixelPositionC:({pixelInt.x},{_rawImage.texture.height - 1 - pixelInt.y})");
                        }
                    }
                    else if (Input.GetMouseButtonUp(0))
                    {
                        // C's z = 1 is what BtnClick_ConfirmDetectAreaPointABC checks; the cache
                        // also feeds BtnClick_SettingDetectAreaWidth.
                        _pixelPositionC.z = 1;
                        _pixelCachePositionC = _pixelPositionC;
                        
                        // Reopens the settings panel so the user can confirm with OK;
                        // _isSettingDetectAreaPointAbc stays true until then.
                        BtnClick_OpenSetting();
                    }
                }
            }
        }

        #endregion

        #region egg

        /// <summary>
        /// Copies the warning-frame thickness, blink speed and blink on/off (as 1 or 0) from the
        /// loaded config into the border material.
        /// </summary>
        private void OnConfigLoaded(AppConfig config)
        {
            _customRawImageBorderFramePixelThicknessMaterial.SetFloat("_ThicknessPx", config.waringFramePixelThickness);
            _customRawImageBorderFramePixelThicknessMaterial.SetFloat("_BlinkSpeed", config.waringFrameBlinkSpeed);
            _customRawImageBorderFramePixelThicknessMaterial.SetFloat("_BlinkEnabled", config.isWaringFrameBlink ? 1 : 0);
        }

        #endregion

        #region 偵測辨識基本功能

        /// <summary>
        /// Runs for each message from the socket: a null result shows an error box, otherwise the
        /// frame is redrawn and the four lists are rebuilt from the response.
        /// </summary>
        private void ReceiveMessage(SocketInferenceResult response)
        {
            if (response == null)
            {
                UIMessageBoxComponent.Instance.Show_OK("接收資料失敗，請檢查網路連線或伺服器狀態。");
                return;
            }

            // Drawing runs before the list refresh, so the image updates even if list data is
            // empty.
            Drawing(response);

            //重置成員支援物件池
            _fireFighterPool.Reset();
            // Resetting before the loops makes the rows shown match only this response's lists.
            _otherPool.Reset();
            _detectInPool.Reset();
            _detectOutPool.Reset();

            //顯示ID與消防人員編號
            for (int i = 0; i < response.Tracking_List_FireFighter?.Count; i++)
            {
                // If the list is null, i < null evaluates false, so the loop does not run and the
                // group ends up with no rows.
                var data = response.Tracking_List_FireFighter[i];
                var listText = _fireFighterPool.Get().GetComponent<ReferenceCollector>().Get<TextMeshProUGUI>("Text_Member");
                listText.text = $".ID.{data.ID}:{data.FF_Number} {data.FF_Name}";
            }

            //強制刷新布局
            _fireFighterPool.Parent.GetComponent<ContentSizeFitter>().enabled = false;
            // Toggling the fitter off and on makes it recompute the group's size after rows were
            // added or removed.
            _fireFighterPool.Parent.GetComponent<ContentSizeFitter>().enabled = true;

            //顯示ID
            for (int i = 0; i < response.Tracking_List_Other?.Count; i++)
            {
                // Other rows are numbered from 1 and show only the tracking ID.
                var data = response.Tracking_List_Other[i];
                var listText = _otherPool.Get().GetComponent<TextMeshProUGUI>();
                listText.text = $"{i + 1}.ID.{data.ID}";
            }

            // The pattern is false for a null list and for an empty one, so the frame shows only
            // when at least one Other target exists.
            _warningFrame.SetActive(response.Tracking_List_Other is { Count: > 0 });

            //顯示偵測進入
            for (int i = 0; i < response.Record_List_Detect_In?.Count; i++)
            {
                var data = response.Record_List_Detect_In[i];
                var rc = _detectInPool.Get().GetComponent<ReferenceCollector>();
                rc.Get<TextMeshProUGUI>("Text_Member").text = $"{i + 1}.{data.FF_Number}";
                rc.Get<TextMeshProUGUI>("Text_Name").text = $"{data.FF_Name} {data.Count}次";
                // The cast applies before division, so 125.7 seconds becomes 125, shown as 02:05.
                rc.Get<TextMeshProUGUI>("Text_TimerSum").text = $"累積:{(int)data.Timer_Sum / 60:00}:{(int)data.Timer_Sum % 60:00}";
                // When Alert is set the running timer is wrapped in TextMeshPro rich-text red;
                // otherwise the same mm:ss text is shown plain.
                rc.Get<TextMeshProUGUI>("Text_Timer").text = data.Alert ? $"計時:<color=red>{(int)data.Timer / 60:00}:{(int)data.Timer % 60:00}</color>" : $"計時:{(int)data.Timer / 60:00}:{(int)data.Timer % 60:00}";
            }

            //顯示偵測退出
            for (int i = 0; i < response.Record_List_Detect_Out?.Count; i++)
            {
                // Out rows carry number, name and count only, without timers.
                var data = response.Record_List_Detect_Out[i];
                var rc = _detectOutPool.Get().GetComponent<ReferenceCollector>();
                rc.Get<TextMeshProUGUI>("Text_Member").text = $"{i + 1}.{data.FF_Number}";
                rc.Get<TextMeshProUGUI>("Text_Name").text = $"{data.FF_Name} {data.Count}次";
            }

            //幀結束後刷新布局
            UnityEngine.Object.FindObjectOfType<Init>().StartCoroutine(WaitForEndOfFrameAndForceRefreshLayout());
        }

        /// <summary>
        /// Decodes the Base64 frame into the reused texture, shows it, and keeps the aspect ratio
        /// and the shader's _TexSize in step with the decoded image's dimensions.
        /// </summary>
        private void Drawing(SocketInferenceResult response)
        {
            byte[] bytes = Convert.FromBase64String(response.Result_Image_Base64);
            if (_texture == null)
            {
                // Created on the first frame only; later frames overwrite the same texture.
                _texture = new Texture2D((int)_defaultTextureSize.x, (int)_defaultTextureSize.y);
            }

            // LoadImage replaces the texture contents and size with the decoded image, so the
            // default size does not limit incoming frames.
            _texture.LoadImage(bytes);
            _rawImage.texture = _texture;
            // Width and height are read after LoadImage so they reflect the new frame.
            _rawImage.GetComponent<AspectRatioFitter>().aspectRatio = (float)_rawImage.texture.width / _rawImage.texture.height;
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_TexSize", new Vector4(_rawImage.texture.width, _rawImage.texture.height, 0, 0));
        }

        /// <summary>
        /// Maps rectangles given in source-image pixels onto the raw image's rect, flipping Y
        /// because the source origin is top-left and anchoredPosition grows upward.
        /// </summary>
        private void DrawRectangles(RectangleResponse response)
        {
            Vector2 size = _rawImage.rectTransform.rect.size; // 原始圖像的大小
            float scaleX = size.x / response.Width;
            float scaleY = size.y / response.Height;

            _boxPool.Reset();
            foreach (var rect in response.Rectangles)
            {
                Rect r = rect.Rect;

                float width = r.width * scaleX;
                float height = r.height * scaleY;

                float posX = r.x * scaleX; // 左上角位置 X
                // Example: display 640x360, source 1280x720 (scale 0.5), rect x=100, y=200, w=50,
                // h=40 gives size 25x20 at (50, 360 - 240*0.5 = 240).
                float posY = size.y - ((r.y + r.height) * scaleY); // 左上角位置 Y (Y 軸反轉)

                var box = _boxPool.Get().GetComponent<RectTransform>();
                box.anchoredPosition = new Vector2(posX, posY);
                box.sizeDelta = new Vector2(width, height);
            }
        }

        /// <summary>
        /// Started from ReceiveMessage with the scene's Init component as coroutine host; after the
        /// frame ends it rebuilds all four list layouts so newly filled rows are measured.
        /// </summary>
        private IEnumerator WaitForEndOfFrameAndForceRefreshLayout()
        {
            // Waiting for frame end lets the text changes made in ReceiveMessage settle before the
            // layout is rebuilt.
            yield return new WaitForEndOfFrame();

            LayoutRebuilder.ForceRebuildLayoutImmediate(_fireFighterPool.Parent.transform as RectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_otherPool.Parent.transform as RectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_detectInPool.Parent.transform as RectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_detectOutPool.Parent.transform as RectTransform);
        }

        #endregion

        #region Btn

        private void BtnClick_OpenSetting()
        {
            _groupSetting.GetComponent<CanvasGroup>().SetEnable(true);
        }

        /// <summary>
        /// Closes the settings panel, first confirming the ABC points and then the zone widths if
        /// either edit is active.
        /// </summary>
        private void BtnClick_SettingOkay()
        {
            if (_isSettingDetectAreaPointAbc)
            {
                // This runs first and clears _isSettingDetectAreaPointAbc, which
                // BtnClick_ConfirmDetectAreaWidth then reads.
                BtnClick_ConfirmDetectAreaPointABC();
            }

            if (_isSettingDetectAreaWidth)
            {
                BtnClick_ConfirmDetectAreaWidth();
            }

            _groupSetting.GetComponent<CanvasGroup>().SetEnable(false);
        }

        private void BtnClick_StartRecognition()
        {
            _controlData["IsEnable_Inference"] = true;
            // The whole template is sent, so any other flags or mode set earlier go along with
            // this change.
            _socketComponent.SendUdpPacketAsync(_controlData);
        }

        private void BtnClick_StopRecognition()
        {
            _controlData["IsEnable_Inference"] = false;
            _socketComponent.SendUdpPacketAsync(_controlData);
        }

        private void BtnClick_StartDetect()
        {
            _controlData["IsEnable_Detect_InOut"] = true;
            _socketComponent.SendUdpPacketAsync(_controlData);
        }

        private void BtnClick_StopDetect()
        {
            _controlData["IsEnable_Detect_InOut"] = false;
            _socketComponent.SendUdpPacketAsync(_controlData);
        }

        /// <summary>
        /// Clears the zone inputs to 0, hides the shader rectangles, and sends one packet with
        /// detection off and the delete flag on.
        /// </summary>
        private void BtnClick_DeleteDetect()
        {
            _isSettingDetectAreaWidth = false;
            _zoneInAInputField.text = "0";
            _zoneOutAInputField.text = "0";
            _zoneInBInputField.text = "0";
            _zoneOutBInputField.text = "0";

            // Setting the inputs above fires their change listeners, which already push 0; these
            // calls also cover the rect heights directly.
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetFloat("_RectAHeightPx", 0);
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetFloat("_RectBHeightPx", 0);
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetFloat("_ShowRects", 0);

            // Detection stays disabled in the template for later packets until Start Detect is
            // pressed again.
            _controlData["IsEnable_Detect_InOut"] = false;
            _controlData["Delete_Detect_InOut_Zone"] = true;
            _socketComponent.SendUdpPacketAsync(_controlData);
            // The delete flag is cleared after sending so later packets built from the template do
            // not repeat the deletion.
            _controlData["Delete_Detect_InOut_Zone"] = false;
        }

        #region 偵測用Btn

        /// <summary>
        /// Enters ABC capture: hides the settings panel so the image can be clicked, resets the
        /// working points to the off-image state, and hides the arrow and rectangles until Update
        /// places new points.
        /// </summary>
        private void BtnClick_SettingDetectAreaPointAbc()
        {
            _isSettingDetectAreaPointAbc = true;
            _groupSetting.GetComponent<CanvasGroup>().SetEnable(false);

            // z = 0 on all three points restarts Update's state machine at point A.
            _pixelPositionA = new Vector3Int(-100, -100, 0);
            _pixelPositionB = new Vector3Int(-100, -100, 0);
            _pixelPositionC = new Vector3Int(-100, -100, 0);

            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetFloat("_ShowRects", 0);
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetFloat("_ShowDCArrow", 0);
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_A", new Vector4(_pixelPositionA.x, _pixelPositionA.y, 0, 0));
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_B", new Vector4(_pixelPositionB.x, _pixelPositionB.y, 0, 0));
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_C", new Vector4(_pixelPositionC.x, _pixelPositionC.y, 0, 0));
        }

        /// <summary>
        /// Called from OK; sends the three points when C was fixed, then zeroes the working points
        /// and hides the arrow.
        /// </summary>
        private void BtnClick_ConfirmDetectAreaPointABC()
        {
            _isSettingDetectAreaPointAbc = false;

            // C's z is set only on the final release in Update, so any earlier stop counts as
            // incomplete; the capture flag is already cleared at this point.
            if (_pixelPositionC.z == 0)
            {
                //偵測區域不完整
                UIMessageBoxComponent.Instance.Show_OK("請設定完整ABC點的流程");
                return;
            }

            // Each point is sent as [x, height - 1 - y], turning bottom-origin texture rows into
            // top-origin rows for the receiver.
            _controlData["Points_ABC"] = new JArray
            {
                new JArray(_pixelPositionA.x, _rawImage.texture.height - 1 - _pixelPositionA.y),
                new JArray(_pixelPositionB.x, _rawImage.texture.height - 1 - _pixelPositionB.y),
                new JArray(_pixelPositionC.x, _rawImage.texture.height - 1 - _pixelPositionC.y)
            };
            Debug.Log($"Points_ABC: " + string.Join(", ", _controlData["Points_ABC"]));
            _socketComponent.SendUdpPacketAsync(_controlData);
            // Points are removed after sending so later control packets do not carry them.
            _controlData.Remove("Points_ABC");

            // Only the working points are zeroed; the cached copies keep the confirmed ABC for
            // width editing.
            _pixelPositionA = Vector3Int.zero;
            _pixelPositionB = Vector3Int.zero;
            _pixelPositionC = Vector3Int.zero;
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetFloat("_ShowDCArrow", 0);
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_A", new Vector4(_pixelPositionA.x, _pixelPositionA.y, 0, 0));
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_B", new Vector4(_pixelPositionB.x, _pixelPositionB.y, 0, 0));
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_C", new Vector4(_pixelPositionC.x, _pixelPositionC.y, 0, 0));
        }

        /// <summary>
        /// Requires a completed ABC (cached C with z = 1); then shows the arrow and rectangles at
        /// the cached points with heights from the In A and In B fields, using 0 for text that does
        /// not parse.
        /// </summary>
        private void BtnClick_SettingDetectAreaWidth()
        {
            // The cache is checked, not the working points, because ABC confirmation zeroes the
            // working points.
            if (_pixelCachePositionC.z == 0)
            {
                UIMessageBoxComponent.Instance.Show_OK("請先設定ABC點");
                return;
            }

            _isSettingDetectAreaWidth = true;
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetFloat("_ShowRects", 1);
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetFloat("_ShowDCArrow", 1);
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetFloat("_RectAHeightPx", int.TryParse(_zoneInAInputField.text, out int inA) ? inA : 0);
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetFloat("_RectBHeightPx", int.TryParse(_zoneInBInputField.text, out int inB) ? inB : 0);
            // The cached points are drawn because the working ones may have been zeroed by a
            // previous confirmation.
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_A", new Vector4(_pixelCachePositionA.x, _pixelCachePositionA.y, 0, 0));
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_B", new Vector4(_pixelCachePositionB.x, _pixelCachePositionB.y, 0, 0));
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_C", new Vector4(_pixelCachePositionC.x, _pixelCachePositionC.y, 0, 0));
        }

        /// <summary>
        /// Called from OK; all four zone fields must parse as integers, otherwise an error box is
        /// shown and width editing stays active.
        /// </summary>
        private void BtnClick_ConfirmDetectAreaWidth()
        {
            // The out variables are all assigned only when every TryParse succeeds, which is the
            // only path that reaches the send below.
            if (!int.TryParse(_zoneInAInputField.text, out int inA) || !int.TryParse(_zoneInBInputField.text, out int inB) || !int.TryParse(_zoneOutAInputField.text, out int outA) || !int.TryParse(_zoneOutBInputField.text, out int outB))
            {
                //偵測區域AB點有缺
                UIMessageBoxComponent.Instance.Show_OK("請輸入進出偵測區域的寬度");
                return;
            }

            _isSettingDetectAreaWidth = false;
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetFloat("_ShowRects", 0);

            // Restores the shader's A, B, C to the working points and hides the arrow; after an
            // ABC confirmation those points are zero.
            if (!_isSettingDetectAreaPointAbc)
            {
                _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetFloat("_ShowDCArrow", 0);
                _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_A", new Vector4(_pixelPositionA.x, _pixelPositionA.y, 0, 0));
                _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_B", new Vector4(_pixelPositionB.x, _pixelPositionB.y, 0, 0));
                _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetVector("_C", new Vector4(_pixelPositionC.x, _pixelPositionC.y, 0, 0));
            }

            // Widths are sent as two-element arrays, [A, B] for In and for Out.
            _controlData["In_Zone_AB_Width"] = new JArray
            {
                //偵測區域寬度AB，方便伺服器做後續運算
                inA,
                inB
            };
            _controlData["Out_Zone_AB_Width"] = new JArray
            {
                //偵測區域寬度AB，方便伺服器做後續運算
                outA,
                outB
            };
            _socketComponent.SendUdpPacketAsync(_controlData);
            // Both width arrays are removed after sending, keeping them out of later control
            // packets.
            _controlData.Remove("In_Zone_AB_Width");
            _controlData.Remove("Out_Zone_AB_Width");
        }

        /// <summary>
        /// Live preview: each edit of the In A field updates the shader's rect A height, falling
        /// back to 0 for text that is not an integer; In B does the same for rect B.
        /// </summary>
        private void ZoneInAInputFieldValueChanged(string value)
        {
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetFloat("_RectAHeightPx", int.TryParse(value, out int heightPx) ? heightPx : 0);
        }

        private void ZoneInBInputFieldValueChanged(string value)
        {
            _customLineProjectionOverlayDtoCPerpendicularWithRectsMaterial.SetFloat("_RectBHeightPx", int.TryParse(value, out int heightPx) ? heightPx : 0);
        }

        private void ZoneOutAInputFieldValueChanged(string value)
        {
        }

        private void ZoneOutBInputFieldValueChanged(string value)
        {
        }

        #endregion

        #region 過濾偵測用Btn

        /// <summary>
        /// Each filter button sets the result mode and sends the template; the mode key is never
        /// removed, so it stays in every later control packet.
        /// </summary>
        private void BtnClick_FilterDetect_ShowAll()
        {
            _controlData["Show_Inference_Result_Mode"] = "ALL";
            _socketComponent.SendUdpPacketAsync(_controlData);
        }

        private void BtnClick_FilterDetect_ShowFireFighterOnly()
        {
            _controlData["Show_Inference_Result_Mode"] = "FireFighter";
            _socketComponent.SendUdpPacketAsync(_controlData);
        }

        private void BtnClick_FilterDetect_ShowFireFighterAndNumber()
        {
            _controlData["Show_Inference_Result_Mode"] = "FireFighter_FF_Number";
            _socketComponent.SendUdpPacketAsync(_controlData);
        }
        private void BtnClick_FilterDetect_ShowFireFighterAndInvalidEquipment()
        {
            _controlData["Show_Inference_Result_Mode"] = "FireFighter_Equipment";
            _socketComponent.SendUdpPacketAsync(_controlData);
        }

        #endregion

        #endregion
    }
}

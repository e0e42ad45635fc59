/*
 * Lets the user paint live onto a character's body or face skin overlay from an in-game IMGUI
 * window. Mouse presses and drags on the canvas become texture UVs, `DoDraw` stamps a brush into
 * the `paintRT` render texture, and `ApplyDoodleToCharacter` copies that into `doodleTex2D` and
 * attaches it to the selected character's `KoiSkinOverlayController` under the "RealtimeDoodle"
 * tag. `paintRT` and `doodleTex2D` are shared by every drawing path and are rebuilt together at
 * the recommended size whenever the target type changes. `Awake` must bind the config entries
 * before building the brush, because `UpdateBrushTexture` reads `BrushColor`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Manager;
using KoiSkinOverlayX;   // 解决 TexType 找不到的问题
using HEdit;             // 解决 HEditData 找不到的问题

namespace SkinDoodleMod
{
    /// <summary>
    /// The hard dependency makes BepInEx skip loading this plugin unless the plugin with GUID
    /// "KSOX" is present.
    /// </summary>
    [BepInPlugin("com.yourname.skindoodle", "Skin Realtime Doodle Pro V4.3", "4.3.0")]
    [BepInDependency("KSOX", BepInDependency.DependencyFlags.HardDependency)]
    public class SkinDoodlePlugin : BaseUnityPlugin
    {
        public enum Language { Chinese, Japanese }
        /// <summary>
        /// These config entries are static and bound once in `Awake`. The sliders and palette write
        /// to them directly, so the values persist in the config file.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> ToggleKey;
        public static ConfigEntry<Language> CurrentLanguage;
        public static ConfigEntry<Color> BrushColor;
        public static ConfigEntry<float> BrushSize;
        public static ConfigEntry<float> StampSize;
        public static ConfigEntry<float> BrushRotation;
        public static ConfigEntry<bool> WindowLocked;

        /// <summary>
        /// `paintRT` is the GPU canvas that strokes are drawn into. `doodleTex2D` is the same-sized
        /// CPU copy handed to the overlay controller. `InitRenderTexture` always replaces both
        /// together.
        /// </summary>
        private RenderTexture paintRT;
        private Texture2D doodleTex2D;
        /// <summary>
        /// A 64x64 soft round brush in the current `BrushColor`, used whenever stamp mode is off or
        /// no stamps are loaded.
        /// </summary>
        private Texture2D brushCircle;
        private Dictionary<Language, Dictionary<string, string>> langDict = new Dictionary<Language, Dictionary<string, string>>();
        /// <summary>
        /// Canvas side length in GUI pixels at zoom 1. At zoom 2 the canvas is 600x600 inside the
        /// 400-pixel-high scroll view.
        /// </summary>
        private const float BASE_CANVAS_SIZE = 300f; 
        /// <summary>
        /// Stays between 0.5 and 50, changed in steps of 0.25 by the zoom buttons.
        /// </summary>
        private float currentZoom = 1f;
        private Vector2 scrollPos = Vector2.zero;

        public List<ChaControl> NearbyNPCs = new List<ChaControl>();
        private int currentTargetIndex = 0;
        private TexType currentTexType = TexType.BodyOver;
        /// <summary>
        /// When on, the character's own skin texture is drawn under the paint layer as a reference.
        /// </summary>
        private bool isMirrorMode = true;
        private bool useImageBrush = false;
        private List<Texture2D> customBrushes = new List<Texture2D>();
        private int currentBrushIndex = 0;
        /// <summary>
        /// Set while the mouse is painting inside the canvas. The following mouse-up clears it and
        /// triggers one more apply.
        /// </summary>
        private bool isDrawing = false;
        private bool showGui = false;
        private Rect windowRect = new Rect(100, 100, 520, 720);

        void Awake()
        {
            InitLocalization();
            ToggleKey = Config.Bind("1. Control / 控制", "Toggle Key / 快捷键", new KeyboardShortcut(KeyCode.PageUp, KeyCode.LeftControl));
            CurrentLanguage = Config.Bind("1. Control / 控制", "Language / 语言", Language.Japanese);
            BrushColor = Config.Bind("2. Brush / 笔刷", "Color / 颜色", Color.red);
            BrushSize = Config.Bind("2. Brush / 笔刷", "Brush Size / 笔刷粗细", 5f);
            StampSize = Config.Bind("2. Brush / 笔刷", "Stamp Size / 印章大小", 30f);
            BrushRotation = Config.Bind("2. Brush / 笔刷", "Rotation / 旋转", 0f);
            WindowLocked = Config.Bind("3. UI / 界面", "Lock Window / 锁定窗口", false);
            InitRenderTexture(TexType.BodyOver);
            UpdateBrushTexture();
            // Only future strokes change colour. Strokes already in `paintRT` keep the colour they
            // were drawn with.
            BrushColor.SettingChanged += (s, e) => UpdateBrushTexture();
        }

        private void InitLocalization()
        {
            langDict[Language.Chinese] = new Dictionary<string, string> {
                {"WinTitle", "实时涂鸦控制台 V4.3"}, {"Refresh", "刷新可见角色列表"}, {"NoChar", "未找到角色，请确保NPC在画面内。"},
                {"Body", "身体部位"}, {"Face", "脸部部位"}, {"Mirror", " 参照模式"}, {"Lock", " 锁定窗口"},
                {"ModeColor", "纯色模式"}, {"ModeStamp", "图片印章"}, {"Scan", "扫描印章"}, {"PrevStamp", "上一个"}, {"NextStamp", "下一个"},
                {"StampCount", "印章: "}, {"Rotate", "旋转: "}, {"Zoom", "缩放: "}, {"Palette", "调色:"}, {"Preview", "笔刷预览:"}, {"Clear", "清空图层"},
                {"BrushSizeLabel", "笔刷粗细: "}, {"StampSizeLabel", "印章大小: "}
            };
            langDict[Language.Japanese] = new Dictionary<string, string> {
                {"WinTitle", "リアルタイム落書きコンソール V4.3"}, {"Refresh", "表示中のキャラを更新"}, {"NoChar", "キャラが見つかりません。"},
                {"Body", "ボディ"}, {"Face", "フェイス"}, {"Mirror", " 参照モード"}, {"Lock", " ウィンドウ固定"},
                {"ModeColor", "単色モード"}, {"ModeStamp", "スタンプ"}, {"Scan", "フォルダ更新"}, {"PrevStamp", "前へ"}, {"NextStamp", "次へ"},
                {"StampCount", "スタンプ: "}, {"Rotate", "回転: "}, {"Zoom", "ズーム: "}, {"Palette", "色選択:"}, {"Preview", "プレビュー:"}, {"Clear", "レイヤー消去"},
                {"BrushSizeLabel", "ブラシの太さ: "}, {"StampSizeLabel", "スタンプサイズ: "}
            };
        }

        /// <summary>
        /// Returns the key itself when the current language has no entry for it.
        /// </summary>
        private string T(string key) => langDict[CurrentLanguage.Value].ContainsKey(key) ? langDict[CurrentLanguage.Value][key] : key;

        void Update() { if (ToggleKey.Value.IsDown()) showGui = !showGui; }

        void OnGUI()
        {
            if (!showGui) return;
            // The window only opens in these two scenes. The `showGui` toggle survives scene
            // changes.
            string s = Singleton<Scene>.Instance.LoadSceneName;
            if (s != "HPlayScene" && s != "HEditScene") return;
            windowRect = GUILayout.Window(888, windowRect, DrawControlWindow, T("WinTitle"));
        }

        void DrawControlWindow(int id)
        {
            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(T("Refresh"), GUILayout.ExpandWidth(true))) RefreshNearbyNPCs();
            // Flips between the two languages and saves the choice through the config entry.
            if (GUILayout.Button("CN/JP", GUILayout.Width(60))) CurrentLanguage.Value = (CurrentLanguage.Value == Language.Chinese) ? Language.Japanese : Language.Chinese;
            GUILayout.EndHorizontal();

            // The target, brush and canvas controls stay hidden until a refresh finds at least one
            // visible character.
            if (NearbyNPCs.Count > 0) {
                DrawHeaderUI();
                DrawBrushToolbar();
                DrawCanvasArea();
                if (GUILayout.Button(T("Clear"), GUILayout.Height(30))) ClearCanvas();
            } else { GUILayout.Label(T("NoChar")); }
            GUILayout.EndVertical();
            // Called after all controls so they get input first. Because painting consumes mouse
            // events, a drag on the canvas paints instead of moving the window.
            if (!WindowLocked.Value) GUI.DragWindow();
        }

        void DrawHeaderUI()
        {
            GUILayout.BeginHorizontal();
            // Wraps around: with 3 characters, index 0 becomes (0-1+3)%3 = 2.
            if (GUILayout.Button("<", GUILayout.Width(30))) currentTargetIndex = (currentTargetIndex - 1 + NearbyNPCs.Count) % NearbyNPCs.Count;
            GUILayout.Box(NearbyNPCs[currentTargetIndex].chaFile.parameter.fullname ?? "", GUILayout.ExpandWidth(true));
            if (GUILayout.Button(">", GUILayout.Width(30))) currentTargetIndex = (currentTargetIndex + 1) % NearbyNPCs.Count;
            GUILayout.EndHorizontal();
            
            GUILayout.BeginHorizontal();
            // The active toggle reports true every frame, but `SwitchTargetType` returns early for
            // the current type, so nothing is rebuilt until the other button is picked.
            if (GUILayout.Toggle(currentTexType == TexType.BodyOver, T("Body"), "Button")) SwitchTargetType(TexType.BodyOver);
            if (GUILayout.Toggle(currentTexType == TexType.FaceOver, T("Face"), "Button")) SwitchTargetType(TexType.FaceOver);
            isMirrorMode = GUILayout.Toggle(isMirrorMode, T("Mirror"));
            WindowLocked.Value = GUILayout.Toggle(WindowLocked.Value, T("Lock"));
            GUILayout.EndHorizontal();
        }

        void DrawBrushToolbar()
        {
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.BeginHorizontal();
            if (GUILayout.Toggle(!useImageBrush, T("ModeColor"), "Button")) useImageBrush = false;
            if (GUILayout.Toggle(useImageBrush, T("ModeStamp"), "Button")) useImageBrush = true;
            if (GUILayout.Button(T("Scan"))) LoadAllBrushes();
            GUILayout.EndHorizontal();

            if (useImageBrush) {
                GUILayout.BeginHorizontal();
                GUILayout.Label($"{T("StampSizeLabel")}{(int)StampSize.Value}", GUILayout.Width(100));
                // The stamp size is in render-texture pixels, not screen pixels, so its on-canvas
                // look depends on the texture resolution and zoom.
                StampSize.Value = GUILayout.HorizontalSlider(StampSize.Value, 10, 500);
                GUILayout.EndHorizontal();
                if (customBrushes.Count > 0) {
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button(T("PrevStamp"))) currentBrushIndex = (currentBrushIndex - 1 + customBrushes.Count) % customBrushes.Count;
                    GUILayout.Box($"{T("StampCount")}{currentBrushIndex + 1}/{customBrushes.Count}", GUILayout.ExpandWidth(true));
                    if (GUILayout.Button(T("NextStamp"))) currentBrushIndex = (currentBrushIndex + 1) % customBrushes.Count;
                    GUILayout.EndHorizontal();
                }
                GUILayout.BeginHorizontal();
                GUILayout.Label($"{T("Rotate")}{(int)BrushRotation.Value}°", GUILayout.Width(80));
                BrushRotation.Value = GUILayout.HorizontalSlider(BrushRotation.Value, 0, 360);
                GUILayout.EndHorizontal();
            } else {
                GUILayout.BeginHorizontal();
                GUILayout.Label($"{T("BrushSizeLabel")}{(int)BrushSize.Value}", GUILayout.Width(100));
                BrushSize.Value = GUILayout.HorizontalSlider(BrushSize.Value, 1, 100);
                GUILayout.EndHorizontal();
            }

            GUILayout.BeginHorizontal();
            // `P0` shows the zoom as a whole percentage, for example 1.25 as 125%.
            GUILayout.Label($"{T("Zoom")}{currentZoom:P0}", GUILayout.Width(80));
            if (GUILayout.Button("-", GUILayout.Width(30))) currentZoom = Mathf.Max(0.5f, currentZoom - 0.25f);
            if (GUILayout.Button("+", GUILayout.Width(30))) currentZoom = Mathf.Min(50.0f, currentZoom + 0.25f);
            GUILayout.FlexibleSpace();
            GUILayout.Label(T("Palette"));
            Color[] pcs = { Color.red, Color.green, Color.blue, Color.black, Color.white, new Color(1,0.8f,0.7f) };
            // `GUI.color` tints each swatch button, and the next line resets it so later controls
            // are not tinted.
            foreach (var c in pcs) { GUI.color = c; if (GUILayout.Button("■", GUILayout.Width(25))) BrushColor.Value = c; }
            GUI.color = Color.white;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        void DrawCanvasArea()
        {
            float size = BASE_CANVAS_SIZE * currentZoom;
            scrollPos = GUILayout.BeginScrollView(scrollPos, GUILayout.Height(400));
            // Reserves a `size` x `size` square inside the scroll view. Above about 133% zoom the
            // 400-pixel view has to scroll.
            Rect canvasRect = GUILayoutUtility.GetRect(size, size);
            GUI.Box(canvasRect, "");
            if (NearbyNPCs.Count > 0) {
                ChaControl current = NearbyNPCs[currentTargetIndex];
                if (isMirrorMode) {
                    Texture baseTex = GetBaseTexture(current, currentTexType);
                    if (baseTex != null) GUI.DrawTexture(canvasRect, baseTex);
                }
                // Drawn after the reference texture so the transparent parts of the paint layer
                // show the skin underneath.
                GUI.DrawTexture(canvasRect, paintRT);
                HandleDrawingInput(canvasRect);
            }
            GUILayout.EndScrollView();
        }

        void HandleDrawingInput(Rect canvasRect)
        {
            Vector2 mousePos = Event.current.mousePosition;
            if (canvasRect.Contains(mousePos)) {
                if (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseDrag) {
                    // Maps the click to 0..1 UV. V is flipped because GUI y grows downward while
                    // texture y grows upward: the canvas top-left gives (0,1) and its centre gives
                    // (0.5,0.5).
                    float u = (mousePos.x - canvasRect.x) / canvasRect.width;
                    float v = 1.0f - ((mousePos.y - canvasRect.y) / canvasRect.height);
                    DoDraw(new Vector2(u, v));
                    isDrawing = true;
                    // Consuming the event stops the scroll view and window drag from also reacting
                    // to it.
                    if (Event.current.isMouse) Event.current.Use();
                }
            }
            // Checked outside the bounds test, so releasing the mouse off the canvas still ends
            // the stroke.
            if (isDrawing && Event.current.type == EventType.MouseUp) { isDrawing = false; ApplyDoodleToCharacter(); }
        }

        void DoDraw(Vector2 uv)
        {
            RenderTexture.active = paintRT;
            GL.PushMatrix();
            // A pixel matrix with its origin at the bottom-left, so the flipped v from
            // `HandleDrawingInput` lands on the right row.
            GL.LoadPixelMatrix(0, paintRT.width, 0, paintRT.height);
            float x = uv.x * paintRT.width;
            float y = uv.y * paintRT.height;
            float drawSize = useImageBrush ? StampSize.Value : BrushSize.Value;
            // Moves the origin to the stroke point and rotates about z by `BrushRotation`. The
            // round brush is symmetric, so rotation only has a visible effect on stamps.
            Matrix4x4 matrix = Matrix4x4.TRS(new Vector3(x, y, 0), Quaternion.Euler(0, 0, BrushRotation.Value), Vector3.one);
            GL.MultMatrix(matrix);
            Texture activeBrush = (useImageBrush && customBrushes.Count > 0) ? customBrushes[currentBrushIndex] : brushCircle;
            // The rect is centred on the transformed origin: with size 30 it spans -15..15, which
            // centres the brush on the cursor.
            Graphics.DrawTexture(new Rect(-drawSize / 2, -drawSize / 2, drawSize, drawSize), activeBrush);
            GL.PopMatrix();
            RenderTexture.active = null;
            // Every single stamp reads the whole canvas back and pushes it to the character, so
            // the skin updates during the drag.
            ApplyDoodleToCharacter();
        }

        public void RefreshNearbyNPCs()
        {
            // 使用 HEdit.HEditData 找出所有可见角色
            NearbyNPCs = Singleton<HEditData>.Instance.charas.FindAll(x => x.visibleAll);
            currentTargetIndex = 0;
        }

        private void LoadAllBrushes()
        {
            // Brushes come from `UserData/Overlays/Brushes` under the game root, and the folder is
            // created if it is missing.
            string path = Path.Combine(Paths.GameRootPath, "UserData", "Overlays", "Brushes");
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            string[] files = Directory.GetFiles(path, "*.png");
            // An empty folder keeps the previously loaded stamps. The old set is destroyed only
            // when there is a replacement.
            if (files.Length > 0) {
                foreach (var b in customBrushes) Destroy(b);
                customBrushes.Clear();
                foreach (var f in files) {
                    byte[] data = File.ReadAllBytes(f);
                    // The 2x2 size is a placeholder, since `LoadImage` resizes the texture to the
                    // PNG's own dimensions.
                    Texture2D tex = new Texture2D(2, 2);
                    tex.LoadImage(data);
                    customBrushes.Add(tex);
                }
                // Loading stamps also switches to stamp mode on the first file.
                currentBrushIndex = 0; useImageBrush = true;
            }
        }

        private void ApplyDoodleToCharacter()
        {
            if (NearbyNPCs.Count == 0 || currentTargetIndex >= NearbyNPCs.Count) return;
            ChaControl targetCha = NearbyNPCs[currentTargetIndex];
            var controller = targetCha.GetComponent<KoiSkinOverlayController>();
            if (controller == null) return;
            RenderTexture.active = paintRT;
            // Copies the active render texture into `doodleTex2D`. The rect matches because both
            // were created with the same size in `InitRenderTexture`.
            doodleTex2D.ReadPixels(new Rect(0, 0, paintRT.width, paintRT.height), 0, 0);
            doodleTex2D.Apply();
            RenderTexture.active = null;
            // Any earlier doodle layer of this type is dropped by its tag first, so repeated applies
            // never stack copies on the character and the other type's doodle stays.
            controller.AdditionalTextures.RemoveAll(x => (x.Tag?.ToString() == "RealtimeDoodle" && x.BindingType == currentTexType));
            controller.AdditionalTextures.Add(new AdditionalTexture(doodleTex2D, currentTexType, "RealtimeDoodle", 999));
            // Makes the overlay controller rebuild the character's texture of this type so the new
            // layer shows.
            KoiSkinOverlayController.UpdateTexture(targetCha, currentTexType);
        }

        private Texture GetBaseTexture(ChaControl cc, TexType type)
        {
            if (cc == null) return null;
            try {
                // 直接从 ChaInfo 取身体或头部对象
                var targetObj = type == TexType.BodyOver ? cc.objBody : cc.objHead;
                Renderer rend = targetObj.GetComponentInChildren<SkinnedMeshRenderer>();
                if (rend == null) rend = targetObj.GetComponentInChildren<Renderer>();
                // Any exception or missing renderer yields null, and then the reference underlay
                // is simply not drawn.
                return rend?.material.mainTexture;
            } catch { return null; }
        }

        /// <summary>
        /// Switching discards the unsaved canvas for the new type. The earlier type's layer stays
        /// on the character, because the apply only replaces layers of the current type.
        /// </summary>
        private void SwitchTargetType(TexType type) { if (currentTexType == type) return; currentTexType = type; InitRenderTexture(type); ApplyDoodleToCharacter(); }

        private void InitRenderTexture(TexType type)
        {
            if (paintRT != null) paintRT.Release();
            // The canvas resolution follows the overlay library's recommended size for the chosen
            // type.
            KoiSkinOverlayX.Util.TexSize size = KoiSkinOverlayX.Util.GetRecommendedTexSize(type);
            paintRT = new RenderTexture(size.Width, size.Height, 0, RenderTextureFormat.ARGB32);
            paintRT.Create();
            if (doodleTex2D != null) Destroy(doodleTex2D);
            // Created without mipmaps and in the same ARGB32 layout as `paintRT`, so `ReadPixels`
            // copies it one to one.
            doodleTex2D = new Texture2D(size.Width, size.Height, TextureFormat.ARGB32, false);
            ClearCanvas();
        }

        private void UpdateBrushTexture()
        {
            int size = 64;
            if (brushCircle != null) Destroy(brushCircle);
            brushCircle = new Texture2D(size, size, TextureFormat.ARGB32, false);
            // Alpha falls linearly from the centre to the edge (r = 32). A pixel 16 away keeps
            // half of the colour's alpha, and the corners clamp to 0.
            float r = size / 2f;
            for (int y = 0; y < size; y++) {
                for (int x = 0; x < size; x++) {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(r, r));
                    float a = Mathf.Clamp01(1.0f - (d / r));
                    Color c = BrushColor.Value;
                    c.a *= a;
                    brushCircle.SetPixel(x, y, c);
                }
            }
            brushCircle.Apply();
        }

        private void ClearCanvas()
        {
            if (paintRT == null) return;
            RenderTexture.active = paintRT;
            // Clears colour only (not depth) to fully transparent.
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = null;
            // Pushes the empty layer so the doodle also disappears from the character. In `Awake`
            // this returns early because no characters are listed yet.
            ApplyDoodleToCharacter();
        }
    }
}

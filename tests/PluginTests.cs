// Each test starts SkinDoodle as example/ does and checks what the player or KSOX would see: the frame's
// record of controls, and the pixels of the overlay that KSOX composes from the RealtimeDoodle layer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HEdit;
using KoiSkinOverlayX;
using Manager;
using SkinDoodleMod;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    // A 4x2 PNG whose left half is opaque: blue on top, green below.
    private const string StampPng = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAYAAAB/qH1jAAAAFElEQVR4nGNgYPj/H4Jh4D8UQgEAoYAH+VDJimIAAAAASUVORK5CYII=";
    private static readonly string Brushes = Path.Combine("UserData", "Overlays", "Brushes");
    private readonly GameObject go = new GameObject();
    private readonly ChaControl mio;

    public PluginTests()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Singleton<HEditData>.Instance.charas.Clear();
        Singleton<Scene>.Instance.LoadSceneName = "HEditScene";
        go.AddComponent<SkinDoodlePlugin>();
        mio = Host.AddChara("Mio", true);
    }

    private List<string> Show() { Frame.Run(go); return Frame.Record; }
    private void Key() { Input.held.Add(KeyCode.LeftControl); Input.down.Add(KeyCode.PageUp); Frame.Run(go); }
    private void Click(string control) { int i = Show().IndexOf(control); Assert.True(i >= 0, control); Frame.Run(go, click: i); }
    private void Open() { Key(); Click("Button 表示中のキャラを更新"); }
    private void Mouse(EventType type, float x, float y) => Frame.Run(go, new Event { type = type, mousePosition = new Vector2(x, y) });
    private KoiSkinOverlayController Ksox(ChaControl c = null) => (c ?? mio).GetComponent<KoiSkinOverlayController>();

    /// <summary>The painted pixels' bounding box, (x0, x1, y0, y1), and their count.</summary>
    private (int, int, int, int, int) Painted(TexType type = TexType.BodyOver, ChaControl c = null)
    {
        var o = Ksox(c).Overlays[type];
        var p = (from y in Enumerable.Range(0, o.height) from x in Enumerable.Range(0, o.width) where o.GetPixel(x, y).a > 0 select (x, y)).ToList();
        return p.Count == 0 ? default : (p.Min(q => q.x), p.Max(q => q.x), p.Min(q => q.y), p.Max(q => q.y), p.Count);
    }

    [Fact]
    public void Load_BindsSettingsAndMakesBodyCanvas()
    {
        Assert.Equal((SkinDoodlePlugin.Language.Japanese, Color.red, 5f, 30f, 0f, false), (SkinDoodlePlugin.CurrentLanguage.Value,
            SkinDoodlePlugin.BrushColor.Value, SkinDoodlePlugin.BrushSize.Value, SkinDoodlePlugin.StampSize.Value, SkinDoodlePlugin.BrushRotation.Value, SkinDoodlePlugin.WindowLocked.Value));
        Open();
        Assert.Contains("Texture 600x600", Show());
    }

    [Fact]
    public void ToggleKey_OpensAndClosesWindow()
    {
        Assert.Empty(Show());
        Key();
        Assert.Equal("Window リアルタイム落書きコンソール V4.3", Show()[0]);
        Key();
        Assert.Empty(Show());
    }

    [Fact]
    public void Window_StaysShutOutsideHScenes()
    {
        Singleton<Scene>.Instance.LoadSceneName = "Title";
        Key();
        Assert.Empty(Show());
        Singleton<Scene>.Instance.LoadSceneName = "HPlayScene";
        Assert.NotEmpty(Show());
    }

    [Fact]
    public void Characters_ListsVisibleOnesAndWrapsBothWays()
    {
        Host.AddChara("Ghost", false); Host.AddChara("Rin", true);
        Key();
        Assert.Contains("Label キャラが見つかりません。", Show());
        Click("Button 表示中のキャラを更新");
        Assert.Contains("Box Mio", Show());
        Click("Button >");
        Assert.Contains("Box Rin", Show());
        Click("Button >");
        Assert.Contains("Box Mio", Show());
        Click("Button <");
        Assert.Contains("Box Rin", Show());
    }

    [Fact]
    public void Language_SwitchesEveryLabel()
    {
        Open();
        Click("Button CN/JP");
        Assert.Equal(new[] { "Window 实时涂鸦控制台 V4.3", "Button 刷新可见角色列表" }, Show().Take(2));
        Assert.Contains("Toggle [x] 身体部位", Show());
    }

    [Fact]
    public void Layer_FacePaintsTheFaceOverlayOnItsOwnCanvasAndKeepsTheBodyDoodle()
    {
        Open();
        Mouse(EventType.MouseDown, 150, 150);
        Click("Toggle [ ] フェイス");
        Assert.Contains("Texture 300x300", Show());
        Mouse(EventType.MouseDown, 150, 150);
        Assert.Equal((148, 151, 148, 151, 16), Painted(TexType.FaceOver));
        // The body's doodle stays on the character beside the face's.
        Assert.Equal(new[] { TexType.BodyOver, TexType.FaceOver }, Ksox().AdditionalTextures.Select(l => l.BindingType));
    }

    [Fact]
    public void Painting_DabGoesToOneRealtimeDoodleLayer()
    {
        Open();
        Mouse(EventType.MouseDown, 150, 150);
        // Brush size 5 on the 600-pixel body overlay: the dab spans 297.5..302.5 around (300, 300); pixel 299
        // samples brush texel 25, 9.9 from the centre, so alpha 1 - 9.9 / 32; the edge texel 0 is clear.
        Assert.Equal((298, 301, 298, 301, 16), Painted());
        var c = Ksox().Overlays[TexType.BodyOver].GetPixel(299, 299);
        Assert.Equal((1f, 0f, 0f, 0.69f), (c.r, c.g, c.b, MathF.Round(c.a, 2)));
        Mouse(EventType.MouseDrag, 187.5f, 150);
        Mouse(EventType.MouseUp, 187.5f, 150);
        Assert.Equal("RealtimeDoodle", Ksox().AdditionalTextures.Single().Tag);
        Assert.Equal(32, Painted().Item5);
    }

    [Fact]
    public void Painting_PaletteColourBecomesThePaintedColour()
    {
        Open();
        Click("Button ■ tint RGBA(0.00, 1.00, 0.00, 1.00)");
        Mouse(EventType.MouseDown, 150, 150);
        Assert.Equal(new Color(0, 1, 0, 1), Ksox().Overlays[TexType.BodyOver].GetPixel(299, 299) with { a = 1 });
    }

    [Fact]
    public void Painting_TopEdgeDabPaintsTopRowsAtTheBrushSizeWhateverTheZoom()
    {
        Open();
        for (int i = 0; i < 4; i++) Click("Button +");
        Mouse(EventType.MouseDown, 300, 0);
        Assert.Equal((298, 301, 598, 599, 8), Painted());
    }

    [Fact]
    public void Painting_CharacterWithoutKsoxIsSkippedButTheCanvasKeepsThePaint()
    {
        Singleton<HEditData>.Instance.charas.Clear();
        var bare = new GameObject().AddComponent<ChaControl>();
        Singleton<HEditData>.Instance.charas.Add(bare);
        Open();
        Mouse(EventType.MouseDown, 150, 150);
        bare.gameObject.AddComponent<KoiSkinOverlayController>();
        Mouse(EventType.MouseUp, 150, 150);
        Assert.Equal((298, 301, 298, 301, 16), Painted(c: bare));
    }

    [Fact]
    public void Painting_MouseUpOffTheCanvasEndsTheStroke()
    {
        Open();
        Mouse(EventType.MouseDown, 150, 150);
        Ksox().AdditionalTextures.Clear();
        Mouse(EventType.MouseUp, -5, 500);
        Assert.Single(Ksox().AdditionalTextures);
        Ksox().AdditionalTextures.Clear();
        Mouse(EventType.MouseUp, -5, 500);
        Assert.Empty(Ksox().AdditionalTextures);
    }

    [Fact]
    public void Stamps_ScanLoadsPngsAndDrawsThemSizedAndTurned()
    {
        Open();
        Click("Button フォルダ更新");
        Assert.Contains("Toggle [x] 単色モード", Show());
        foreach (var name in new[] { "a.png", "b.png" }) File.WriteAllBytes(Path.Combine(Brushes, name), Convert.FromBase64String(StampPng));
        Click("Button フォルダ更新");
        Click("Button 次へ");
        Assert.Contains("Box スタンプ: 2/2", Show());
        Click("Button 次へ");
        Assert.Contains("Box スタンプ: 1/2", Show());
        Mouse(EventType.MouseDown, 150, 150);
        // 30 pixels around (300, 300): only the stamp's left half is opaque.
        Assert.Equal((285, 299, 285, 314, 450), Painted());
        Frame.Run(go, slider: Show().IndexOf("Label 回転: 0°") + 1, value: 90);
        Mouse(EventType.MouseDown, 150, 150);
        // Turned a quarter counter-clockwise, the blue top half lies left of the click.
        var o = Ksox().Overlays[TexType.BodyOver];
        Assert.Equal((Color.blue, Color.green), (o.GetPixel(290, 290), o.GetPixel(310, 290)));
    }

    [Fact]
    public void Stamps_EmptyScanKeepsStampsAndNoStampsMeansRoundBrush()
    {
        Open();
        Click("Toggle [ ] スタンプ");
        Mouse(EventType.MouseDown, 150, 150);
        // The round brush, drawn at the stamp size of 30, covers pixels 285..314 around (300, 300).
        var (x0, x1, y0, y1, _) = Painted();
        Assert.Equal((285, 314, 285, 314), (x0, x1, y0, y1));
        Directory.CreateDirectory(Brushes);
        File.WriteAllBytes(Path.Combine(Brushes, "a.png"), Convert.FromBase64String(StampPng));
        Click("Button フォルダ更新");
        File.Delete(Path.Combine(Brushes, "a.png"));
        Click("Button フォルダ更新");
        Assert.Contains("Box スタンプ: 1/1", Show());
    }

    [Fact]
    public void Zoom_StepsByQuarterBetween50And5000Percent()
    {
        Open();
        Click("Button +");
        Assert.Contains("Label ズーム: 125 %", Show());
        for (int i = 0; i < 4; i++) Click("Button -");
        Assert.Contains("Label ズーム: 50 %", Show());
        int plus = Show().IndexOf("Button +");
        for (int i = 0; i < 200; i++) Frame.Run(go, click: plus);
        Assert.Contains("Label ズーム: 5,000 %", Show());
    }

    [Fact]
    public void Reference_DrawsTheSkinUnderTheCanvas()
    {
        Open();
        Assert.Equal(new[] { "Texture 256x256", "Texture 600x600" }, Show().Where(l => l.StartsWith("Texture")));
        Click("Toggle [x]  参照モード");
        Assert.Equal(new[] { "Texture 600x600" }, Show().Where(l => l.StartsWith("Texture")));
        Click("Toggle [ ] フェイス");
        Click("Toggle [ ]  参照モード");
        Assert.Equal(new[] { "Texture 128x128", "Texture 300x300" }, Show().Where(l => l.StartsWith("Texture")));
    }

    [Fact]
    public void Clear_EmptiesCanvasAndLayer()
    {
        Open();
        Mouse(EventType.MouseDown, 150, 150);
        Click("Button レイヤー消去");
        Assert.Equal(0, Painted().Item5);
    }

    [Fact]
    public void Lock_StopsTheWindowDragging()
    {
        Open();
        Assert.Contains("DragWindow", Show());
        Click("Toggle [ ]  ウィンドウ固定");
        Assert.DoesNotContain("DragWindow", Show());
    }
}

// Small working replacement for the KoiSkinOverlayX plug-in (KSOX), which can't run here, written from
// SkinDoodle's calls: a character's controller keeps its extra layers and composes those of a type into
// the overlay that would lie over the skin.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KoiSkinOverlayX
{
    public enum TexType { BodyOver, FaceOver }

    public class AdditionalTexture
    {
        public Texture2D Texture; public TexType BindingType; public object Tag; public int Order;
        public AdditionalTexture(Texture2D texture, TexType bindingType, object tag, int order) { Texture = texture; BindingType = bindingType; Tag = tag; Order = order; }
    }

    public class KoiSkinOverlayController : MonoBehaviour
    {
        public List<AdditionalTexture> AdditionalTextures = new List<AdditionalTexture>();
        public Dictionary<TexType, Texture2D> Overlays = new Dictionary<TexType, Texture2D>();

        /// <summary>Composes the character's layers of the type, lowest order first, into a new overlay of the
        /// recommended size; each layer is scaled to it, nearest pixel.</summary>
        public static void UpdateTexture(ChaControl character, TexType type)
        {
            var c = character.GetComponent<KoiSkinOverlayController>();
            var size = Util.GetRecommendedTexSize(type);
            var o = new Texture2D(size.Width, size.Height);
            foreach (var l in c.AdditionalTextures.Where(l => l.BindingType == type).OrderBy(l => l.Order))
                for (int y = 0; y < o.height; y++)
                    for (int x = 0; x < o.width; x++) o.Blend(x, y, l.Texture.GetPixel(x * l.Texture.width / o.width, y * l.Texture.height / o.height));
            c.Overlays[type] = o;
        }
    }

    public static class Util
    {
        public struct TexSize { public int Width, Height; }
        public static TexSize GetRecommendedTexSize(TexType type) => type == TexType.BodyOver ? new TexSize { Width = 600, Height = 600 } : new TexSize { Width = 300, Height = 300 };
    }
}

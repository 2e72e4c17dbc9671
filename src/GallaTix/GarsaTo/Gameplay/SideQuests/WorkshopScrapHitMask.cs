/*
 * Limits clicks on a scrap image to the shape stored in its bit mask. Configure finds the mask for
 * an id in a JSON resource, which is decoded once into a cache shared by all instances.
 * IsRaycastLocationValid maps the screen point into the area the sprite fills, and Contains looks
 * up that cell in the square mask. Without a mask, every point inside the rect counts as a hit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    [Serializable]
    public sealed class ScrapHitMaskData { public ScrapHitMaskEntry[] entries; }
    [Serializable]
    public sealed class ScrapHitMaskEntry { public string id, bits; public int size; }

    /// <summary>Per-sprite bit mask used to restrict UI raycasts to the scrap's visible shape.</summary>
    public sealed class WorkshopScrapHitMask : MonoBehaviour, ICanvasRaycastFilter
    {
        static Dictionary<string, (byte[] bits, int size)> _masks;
        byte[] _bits;
        int _size;
        Image _image;

        public void Configure(string id)
        {
            _image = GetComponent<Image>();
            // The cache is built on first use and kept even when the resource is missing, in which
            // case it stays empty.
            if (_masks == null)
            {
                _masks = new Dictionary<string, (byte[], int)>();
                var text = Resources.Load<TextAsset>(
                    "SideQuests/Workshop/ScrapHitMasks");
                if (text != null)
                    foreach (var e in JsonUtility.FromJson<ScrapHitMaskData>(text.text).entries)
                        _masks[e.id] = (Convert.FromBase64String(e.bits), e.size);
            }
            if (_masks.TryGetValue(id, out var m)) { _bits = m.bits; _size = m.size; }
        }

        public bool IsRaycastLocationValid(Vector2 screen, Camera camera)
        {
            if (_bits == null || _image == null || _image.sprite == null) return true;
            var r = (RectTransform)transform;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                r, screen, camera, out var local)) return false;
            var rect = r.rect; var w = rect.width; var h = rect.height;
            float sprite = _image.sprite.rect.width / _image.sprite.rect.height;
            if (_image.preserveAspect)
            {
                // Shrinks the wider side to the sprite's aspect: a 200x100 rect with a square
                // sprite fits to 100x100.
                if (w / h > sprite) w = h * sprite; else h = w / sprite;
            }
            // Map the point into the fitted sprite area, normalized to 0..1.
            float x = (local.x - rect.center.x) / w + .5f;
            // Example: in that 100x100 area, a point 40 units right of centre gives x = 0.9.
            float y = (local.y - rect.center.y) / h + .5f;
            return Contains(x, y);
        }

        public bool Contains(float x, float y)
        {
            if (_bits == null) return true;
            // Points in the margin outside the fitted sprite fall outside 0..1 and miss.
            if (x < 0 || y < 0 || x >= 1 || y >= 1) return false;
            // Cells are row-major from the bottom edge, least significant bit first. With size 64,
            // x 0.5 and y 0.25 give bit 16*64+32 = 1056, which is byte 132, bit 0.
            int bit = Mathf.FloorToInt(y * _size) * _size + Mathf.FloorToInt(x * _size);
            return (_bits[bit >> 3] & (1 << (bit & 7))) != 0;
        }
    }
}

using System.Collections;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    /// <summary>
    /// The image browser's preview panel: shows the picked file fitted between the title and the
    /// caption, with its name and pixel size. Reading happens off the main thread, one file at a
    /// time; a newer pick supersedes one still loading.
    /// </summary>
    public sealed class FileImagePreview : MonoBehaviour
    {
        Text title, caption;
        string idleTitle, idleCaption;
        RawImage image;
        Texture2D texture;
        int revision;
        public bool Ready { get; private set; }

        public void Initialize(Text title, Text caption, float width, float height)
        {
            this.title = title; this.caption = caption; idleTitle = title.text; idleCaption = caption.text;
            // The picture takes the panel between the 42-unit title band and the 78-unit caption band.
            var area = new GameObject("Preview image", typeof(RectTransform)).GetComponent<RectTransform>();
            area.SetParent(transform, false);
            area.anchorMin = area.anchorMax = area.pivot = new Vector2(0, 1);
            area.anchoredPosition = new Vector2(20, -52); area.sizeDelta = new Vector2(width - 40, Mathf.Max(1, height - 130));
            var picture = new GameObject("Preview picture", typeof(RectTransform)).GetComponent<RectTransform>();
            picture.SetParent(area, false);
            picture.anchorMin = Vector2.zero; picture.anchorMax = Vector2.one; picture.pivot = new Vector2(.5f, .5f); picture.sizeDelta = Vector2.zero; picture.anchoredPosition = Vector2.zero;
            image = picture.gameObject.AddComponent<RawImage>(); image.raycastTarget = false; image.enabled = false;
            picture.gameObject.AddComponent<AspectRatioFitter>().aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        }

        public void Show(string path)
        {
            Clear();
            title.text = Path.GetFileName(path);
            caption.text = "読み込んでいます";
            StartCoroutine(Load(path, revision));
        }

        public void Clear()
        {
            revision++; Ready = false;
            if (texture) Destroy(texture);
            texture = null;
            if (image) { image.texture = null; image.enabled = false; }
            if (title) title.text = idleTitle;
            if (caption) caption.text = idleCaption;
        }

        /// <summary>
        /// Files over 32 MB and images over 8192 pixels per side are refused, as CoverArt.Import
        /// refuses them.
        /// </summary>
        IEnumerator Load(string path, int request)
        {
            var read = Task.Run(() => new FileInfo(path).Length > 32000000 ? null : File.ReadAllBytes(path));
            while (!read.IsCompleted) yield return null;
            if (request != revision) yield break;
            var decoded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (read.IsFaulted || read.Result == null || !decoded.LoadImage(read.Result) || decoded.width > 8192 || decoded.height > 8192)
            {
                Destroy(decoded);
                caption.text = "この画像はプレビューできません";
                yield break;
            }
            texture = decoded;
            image.texture = texture; image.enabled = true;
            image.GetComponent<AspectRatioFitter>().aspectRatio = (float)texture.width / texture.height;
            caption.text = texture.width + " × " + texture.height + " px";
            Ready = true;
        }

        void OnDestroy() { if (texture) Destroy(texture); }
    }
}

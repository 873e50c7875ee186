/*
 * Posts generated blank PNG or JPEG images to the store upload handler and checks, through the
 * returned URLs, the stored image sizes and the stores' logo URLs. Upload builds the multipart
 * form with the handler name, store path, extra fields and optional file. Fetch downloads a
 * returned URL and reports its pixel size. Stores are created through Host before uploading.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerYB.Tests
{
    public class UploadTests
    {
        internal static JObject Upload(string storePath, string file, int width, int height, params string[] pairs)
        {
            var form = new MultipartFormDataContent { { new StringContent("UploadImage"), "handler" }, { new StringContent(storePath), "storePath" } };
            // The extra fields come as alternating name and value, so an odd count would index
            // past the end.
            for (int i = 0; i < pairs.Length; i += 2) form.Add(new StringContent(pairs[i + 1]), pairs[i]);
            if (file != null)
            {
                using (var image = new Bitmap(width, height))
                using (var bytes = new MemoryStream())
                {
                    // The extension decides the encoding, so any name not ending in "png" is saved
                    // as JPEG.
                    image.Save(bytes, file.EndsWith("png") ? ImageFormat.Png : ImageFormat.Jpeg);
                    form.Add(new ByteArrayContent(bytes.ToArray()), "file", file);
                }
            }
            return JObject.Parse(Host.Post("Services/Store/Handler.aspx", form));
        }

        internal static Size Fetch(string url)
        {
            using (var client = new HttpClient())
            using (var image = Image.FromStream(new MemoryStream(client.GetByteArrayAsync(url).Result)))
                return image.Size;
        }

        [Fact]
        public void UploadedLogosAreStoredShrunkAndShownAsTheStoresLogos()
        {
            var (user, token) = Host.Account();
            string one = Host.Unique("a"), two = Host.Unique("b");
            Host.Store(user, "One", one);
            Host.Store(user, "Two", two);

            string png = (string)Upload(one, "logo.png", 600, 300)["data"];
            string jpg = (string)Upload(two, "logo.jpg", 80, 60)["data"];

            Assert.StartsWith("http://127.0.0.1:8080/assets/uploads/", png);
            // 600x300 comes back as 120x60, keeping the 2:1 ratio, while the 80x60 JPEG is left
            // unchanged.
            Assert.Equal(new Size(120, 60), Fetch(png));
            Assert.Equal(new Size(80, 60), Fetch(jpg));
            // Query strings are cut off both sides before comparing, and the logos must come back
            // in the order the stores were created.
            var logos = JObject.Parse(Host.Get("StoreDetailHandler.ashx?token=" + token))["data"].Select(s => ((string)s["logoURL"]).Split('?')[0]);
            Assert.Equal(new[] { png.Split('?')[0], jpg.Split('?')[0] }, logos);

            // A request with no file part is refused with a message instead of data.
            Assert.Equal("Logo image could not be found", (string)Upload(one, null, 0, 0)["message"]);
            Assert.Equal("Store could not be found", (string)Upload(Host.Unique("none"), "x.png", 10, 10)["message"]);
        }

        [Fact]
        public void UploadShrinksToMaxDimensionUnlessResizeIsFalse()
        {
            string path = Host.Unique("r");
            Host.Store(Host.Account().id, "Store", path);

            // maxDimension 200 scales 300x600 by a third to 100x200; resize=false keeps the
            // original size.
            Assert.Equal(new Size(100, 200), Fetch((string)Upload(path, "tall.png", 300, 600, "maxDimension", "200")["data"]));
            Assert.Equal(new Size(300, 600), Fetch((string)Upload(path, "tall.png", 300, 600, "resize", "false")["data"]));
        }
    }
}

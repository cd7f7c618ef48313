using System.IO;
using System.Reflection;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace Bravitra.Utilities.Media
{
    using Microsoft.UI.Xaml.Media;

    public static class EmbeddedMediaLoader
    {
        /// <summary>
        /// Loads an embedded PNG into an image.
        /// </summary>
        /// <param name="resourceName">Name of image</param>
        /// <exception cref="FileNotFoundException">When image is not found</exception>
        public static Image LoadPngImage(string resourceName)
        {
            var image = new Image();
            var bitmapImage = new BitmapImage();

            // resourceName must be the full manifest resource name, namespace-qualified, as in
            // MediaController. A plain file name will not match and throws.
            using (var stream = typeof(EmbeddedMediaLoader).GetTypeInfo().Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new FileNotFoundException($"Resource '{resourceName}' not found in assembly.");

                var memStream = new InMemoryRandomAccessStream();

                // Copy stream into memory
                var writer = new DataWriter(memStream.GetOutputStreamAt(0));
                var buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                writer.WriteBytes(buffer);
                // Wait for each operation to finish: GetResults throws on one still running.
                writer.StoreAsync().AsTask().GetAwaiter().GetResult();
                writer.FlushAsync().AsTask().GetAwaiter().GetResult();
                // Detaching keeps memStream usable after the writer is done with it.
                writer.DetachStream();
                // Rewind so SetSource decodes from the first byte, not from the end of what was
                // just written.
                memStream.Seek(0);


                bitmapImage.SetSource(memStream);
            }

            image.Source = bitmapImage;
            return image;
        }
    }
}

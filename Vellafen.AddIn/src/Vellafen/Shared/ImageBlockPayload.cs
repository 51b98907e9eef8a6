/*
 * Gives the media type and base64 body of an image file, or returns false with both outputs empty
 * for a null or non-image file.
 */
using System;

namespace Vellafen.Shared
{
    internal static class ImageBlockPayload
    {
        private const string DefaultFormat = "png";

        public static bool TryExtract(ModelFile image, out string mediaType, out string base64)
        {
            mediaType = "";
            base64 = "";
            if (image == null || image.Kind != ModelFileKind.Image)
                return false;

            // A missing format falls back to png, giving the media type image/png.
            var format = string.IsNullOrEmpty(image.Format) ? DefaultFormat : image.Format;
            mediaType = "image/" + format;
            base64 = Convert.ToBase64String(image.Bytes);
            return true;
        }
    }
}

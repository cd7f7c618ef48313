/*
 * Maps each AVAILABLE_IMAGES value to an embedded PNG resource name and loads a new Image through
 * EmbeddedMediaLoader on every call.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml.Controls;

namespace Bravitra.Utilities.Media
{
    public static class MediaController
    {

        /// <summary>
        /// Only these two values have resources.
        /// </summary>
        private static readonly Dictionary<AVAILABLE_IMAGES, string> _imageResources = new()
        {
            {AVAILABLE_IMAGES.LoginDefaultHeroImage, "Bravitra.Utilities.Resources.LoginDefaultHeroImage.png"},
            {AVAILABLE_IMAGES.DEFAULT_COMPANY_LOGO, "Bravitra.Utilities.Resources.image_bravitra_logo_1.png"}
        };


        /// <summary>
        /// Unmapped values throw ArgumentException here; a mapped name missing from the assembly
        /// throws FileNotFoundException from the loader.
        /// </summary>
        public static Image GetImage(AVAILABLE_IMAGES image)
        {
            if (!_imageResources.TryGetValue(image, out var resourcePath))
                throw new ArgumentException($"Resource for {image} not found.");
            else
            return EmbeddedMediaLoader.LoadPngImage(resourcePath);
        }


    }
}

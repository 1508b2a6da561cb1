using System;
using System.Collections.Generic;
using FennoVex.streamexport;
using Xunit;
using ZensaTra.Patch;

namespace PixelPatch.Tests {
    // The stream exports take the patch of each universe as UniversePixelPatch (linked from 001).
    // The video export knows the short LED type names, the image sequence export the long ones.
    public class StreamExportTests {
        [Fact]
        public void BothLedTypeVocabulariesPatchTheSameChannels() {
            string[,] names = { { "RGB", "RGB8Bit" }, { "W", "Grayscale" }, { "R", "Red8Bit" }, { "G", "Green8Bit" }, { "B", "Blue8Bit" } };
            for (int i = 0; i < names.GetLength(0); i++) {
                UniversePixelPatch video = Patch(names[i, 0]);
                UniversePixelPatch image = Patch(names[i, 1]);
                Assert.Equal(video.PatchedLEDs.First.Value.Type, image.PatchedLEDs.First.Value.Type);
                Assert.Equal(video.MaxChannel, image.MaxChannel);
            }
        }

        // One pixel of a template whose LEDType text is parsed as ElementDefinition does; the
        // universe spans up to the pixel's last channel, as PixelPatchModel.GetUniversePixelPatches
        // sets it.
        private static UniversePixelPatch Patch(string ledType) {
            LEDType type = (LEDType)Enum.Parse(typeof(LEDType), ledType, true);
            PatchedPixel pixel = new PatchedPixel(2, 1, 0, 10, type, 40);
            return new UniversePixelPatch(new LinkedList<PatchedPixel>(new[] { pixel }), pixel.LastChannel);
        }
    }
}

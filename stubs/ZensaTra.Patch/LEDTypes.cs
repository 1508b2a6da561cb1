// Replacement of the maker's ZensaTra.Patch library (not available): the DMX channels one LED of
// each type occupies, at least the span each converter writes from its first channel.
namespace ZensaTra.Patch {
    public static class LEDTypes {
        public static int GetChannelCount(LEDType type) {
            switch (type) {
                case LEDType.RGB:
                case LEDType.BGR:
                    return 3;
                case LEDType.RGBU:
                case LEDType.RGB8BitFine:
                case LEDType.RGB8BitClamp:
                    return 4;
                case LEDType.DedRGB8Bit:
                case LEDType.DedRGB8BitStrobe:
                case LEDType.DedRGB8BitStrobeBurst:
                    return 8;
                case LEDType.GrayDed:
                case LEDType.DedGrayIntens:
                case LEDType.RedDed:
                case LEDType.GreenDed:
                case LEDType.BlueDed:
                case LEDType.AmberDed:
                    return 2;
                default:
                    return 1;
            }
        }
    }
}

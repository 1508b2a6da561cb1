// Replacement of the maker's ZensaTra.Patch library (not available): the LED types named by the
// element templates. The video export and the patch test use the short names, the image sequence
// export the long ones; names of the same meaning share one value, so a template of either
// vocabulary is exported by both converters.
namespace ZensaTra.Patch {
    public enum LEDType {
        RGB,
        BGR,
        RGBU,
        W,
        Wp,
        R,
        G,
        B,
        RGB8BitFine,
        RGB8BitClamp,
        DedRGB8Bit,
        DedRGB8BitStrobe,
        DedRGB8BitStrobeBurst,
        GrayIntensity,
        Amber8Bit,
        GrayDed,
        DedGrayIntens,
        RedDed,
        GreenDed,
        BlueDed,
        AmberDed,

        RGB8Bit = RGB,
        Grayscale = W,
        Red8Bit = R,
        Green8Bit = G,
        Blue8Bit = B
    }
}

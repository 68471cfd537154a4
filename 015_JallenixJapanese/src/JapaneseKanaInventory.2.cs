/*
 * Declares kana classes and the feature-code strings that filler-tile selection compares, by
 * ordinal match, against allowed eligibility codes.
 */
namespace Jallenix.Japanese;

public enum JapaneseKanaClass
{
    Basic,
    Small,
    Voiced,
    SemiVoiced
}

public static class JapaneseSpellingFeatureCodes
{
    public const string Basic = "basic";
    public const string SmallForm = "small-form";
    public const string VoicedForm = "voiced-form";
    public const string SemiVoicedForm = "semi-voiced-form";
}

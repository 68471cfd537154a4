/*
 * Defines the four skill code strings and two exact, case-sensitive membership checks over them.
 */
namespace Jallenix.Interface.Learning;

public static class SkillCodes
{
    public const string Reading = "reading";

    public const string Listening = "listening";

    public const string Speaking = "speaking";

    public const string Writing = "writing";

    public static bool IsSupported(string skillCode) =>
        skillCode is Reading or Listening or Speaking or Writing;

    /// <summary>
    /// Writing is supported but excluded, leaving three learner-visible codes.
    /// </summary>
    public static bool IsLearnerVisible(string skillCode) =>
        skillCode is Reading or Listening or Speaking;
}

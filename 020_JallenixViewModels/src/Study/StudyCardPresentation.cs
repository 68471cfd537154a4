using System.Collections.Generic;
using System.Linq;

namespace Jallenix.ViewModels.Study;

/// <summary>
/// 本地 DTO :只读单词卡展示数据
/// </summary>
public sealed record StudyCardPresentation(
    string StableKey,
    string TargetText,
    string ExplanationText,
    string PronunciationText,
    decimal MasteryPercent,
    IReadOnlyList<StudySkillMasteryPresentation> SkillMasteries,
    string ImagePath)
{
    /// <summary>
    /// 是否有图片路径
    /// </summary>
    public bool HasImage => !string.IsNullOrWhiteSpace(ImagePath);

    /// <summary>
    /// 是否需要显示图片占位
    /// </summary>
    public bool HasImageFallback => !HasImage;

    /// <summary>
    /// 汇总后的掌握度文本
    /// </summary>
    public string MasteryText => string.Join(" · ", SkillMasteries.Select(skill => $"{skill.DisplayName} {skill.MasteryPercent:0.#}%"));

    /// <summary>
    /// Reading 掌握度文本
    /// </summary>
    public string ReadingMasteryText => FormatMastery("reading", "Reading");

    /// <summary>
    /// Listening 掌握度文本
    /// </summary>
    public string ListeningMasteryText => FormatMastery("listening", "Listening");

    /// <summary>
    /// 格式化指定 skill 的掌握度
    /// </summary>
    private string FormatMastery(string skillCode, string displayName)
    {
        // Matching is exact and case-sensitive, so only the lowercase code "reading" or
        // "listening" matches. If a code appears more than once, the first entry wins.
        var mastery = SkillMasteries.FirstOrDefault(value => value.SkillCode == skillCode);
        // A missing skill shows "-%", not "0%", so that an absent skill looks different from zero
        // mastery. "0.#" keeps one decimal, so 80 shows "80" and 72.46 shows "72.5".
        return mastery is null
            ? $"{displayName} -%"
            : $"{displayName} {mastery.MasteryPercent:0.#}%";
    }
}

/// <summary>
/// 本地 DTO :单词卡中某个 skill 的掌握度展示数据
/// </summary>
public sealed record StudySkillMasteryPresentation(string SkillCode, string DisplayName, decimal MasteryPercent);

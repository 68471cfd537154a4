/*
 * Builds and scores Spell It rounds, in which the learner assembles a word from tiles.
 * CreateRoundCoreAsync picks one reading or listening candidate through the selector and
 * SpellItCandidateEligibility. It then chooses the spelling form that best matches what the
 * learner already reads and builds a shuffled keyboard from the form's tiles plus filler tiles.
 * Each created round is pushed onto a per-instance recent-history list, which is passed to the
 * selector on the next call and emptied by ResetSession. CompleteRoundAsync compares the chosen
 * tiles with the answer and records learning evidence.
 */
using Jallenix.Interface.Data.Games;
using Jallenix.Interface.Data.Learning;
using Jallenix.Interface.Games;
using Jallenix.Interface.Learning;
using Jallenix.Models.Games;
using Jallenix.Models.Learning;
using Jallenix.Models.Quests;

namespace Jallenix.Games;

public sealed class SpellItGameService : ISpellItGameService
{
    /// <summary>
    /// MinimumKeyboardSize is the tile count the keyboard is padded up to, as far as fillers allow.
    /// RecentHistoryLimit caps the history list.
    /// </summary>
    private const int CandidatePoolSize = 100, MinimumKeyboardSize = 20, RecentHistoryLimit = 12;
    private readonly IPracticeItemSelector _selector;
    private readonly IDistractorContentRepository _content;
    private readonly ILearnerProgressRepository _progress;
    private readonly ISpellingFormProvider _spelling;
    private readonly SpellItCandidateEligibility _candidateEligibility;
    private readonly ILearningService _learning;
    /// <summary>
    /// Newest entry first, and never longer than RecentHistoryLimit once Remember has run.
    /// </summary>
    private readonly List<PracticeSelectionHistoryItem> _recentHistory = new();
    public SpellItGameService(IPracticeItemSelector selector,IDistractorContentRepository content,ILearnerProgressRepository progress,ISpellingFormProvider spelling,SpellItCandidateEligibility candidateEligibility,ILearningService learning){_selector=selector;_content=content;_progress=progress;_spelling=spelling;_candidateEligibility=candidateEligibility;_learning=learning;}
    public void ResetSession() => _recentHistory.Clear();
    public async Task<SpellItRound?> CreateRoundAsync(Guid learnerProfileId, CancellationToken ct) => await CreateRoundCoreAsync(learnerProfileId,null,ct);
    /// <summary>
    /// Unlike the other overload, this one throws on a null eligibility. The null path is reached
    /// only through the overload that passes none.
    /// </summary>
    public async Task<SpellItRound?> CreateRoundAsync(Guid learnerProfileId, SpellItTileEligibility eligibility, CancellationToken ct){ArgumentNullException.ThrowIfNull(eligibility);return await CreateRoundCoreAsync(learnerProfileId,eligibility,ct);}
    private async Task<SpellItRound?> CreateRoundCoreAsync(Guid learnerProfileId, SpellItTileEligibility? eligibility, CancellationToken ct)
    {
        if (learnerProfileId == Guid.Empty) throw new ArgumentException(@"Learner profile ID is required.",nameof(learnerProfileId));
        var progress=await _progress.GetAllProgressAsync(learnerProfileId,ct);
        // Maps each reading item with positive mastery to its mastery percent. ToDictionary throws
        // if two reading rows share a stable key.
        var knownReading=progress.Where(row=>row.SkillCode=="reading"&&row.MasteryPercent>0).ToDictionary(row=>row.LearningItem.StableKey,row=>row.MasteryPercent,StringComparer.Ordinal);
        var candidate=(await _selector.SelectAsync(new PracticeSelectionRequest(learnerProfileId,new[]{"reading","listening"},_recentHistory.ToArray(),1,CandidatePoolSize,null),_candidateEligibility,ct)).SingleOrDefault();
        if(candidate is null) return null;
        var item=await _content.GetItemAsync(candidate.LearningItemStableKey,ct); if(item is null) return null;
        // Ranks forms first by how many linked items the learner reads, then by whether they use
        // the item's own writing system (false sorts first), then by summed mastery. Example: two
        // forms with 2 known keys each tie, so the one in the item's writing system wins. If both
        // use it, a mastery sum of 80+30 beats one of 50+40.
        var ranked=_spelling.GetForms(item.PronunciationText).Select(form=>new{Form=form,Known=form.LearningItemStableKeys.Count(key=>knownReading.ContainsKey(key))}).OrderByDescending(choice=>choice.Known).ThenBy(choice=>!string.Equals(choice.Form.WritingSystemCode,item.WritingSystemCode,StringComparison.Ordinal)).ThenByDescending(choice=>choice.Form.LearningItemStableKeys.Where(knownReading.ContainsKey).Sum(key=>knownReading[key])).ToArray();
        // If the spelling provider now returns no forms, the round ends with null instead of
        // failing.
        if(ranked.Length==0) return null; var form=ranked[0].Form;
        // History is updated only once a round is certain to be returned.
        var keyboard=BuildKeyboard(form,eligibility); Remember(item.StableKey,candidate.SkillCode);
        return new SpellItRound(learnerProfileId,item.StableKey,item.ItemTypeCode,candidate.SkillCode,item.AnswerText,item.PromptText,item.PronunciationText,form.WritingSystemCode,form.Tiles,keyboard);
    }
    public async Task<SpellItRoundResult> CompleteRoundAsync(SpellItRound round, IReadOnlyList<string> selectedTiles, CancellationToken ct)
    {
        // Exact ordinal, order-sensitive match, so the same tiles in another order, or an extra
        // tile, count as wrong.
        ArgumentNullException.ThrowIfNull(round);ArgumentNullException.ThrowIfNull(selectedTiles); var correct=selectedTiles.SequenceEqual(round.AnswerTiles,StringComparer.Ordinal);
        // A listening round also credits reading and writes two evidence records. A reading round
        // writes one.
        var skills=round.SkillCode=="listening"?new[]{"listening","reading"}:new[]{"reading"};
        // The records are written one after another, each with the same correctness and a fixed
        // value of 5.
        foreach(var skill in skills)await _learning.RecordResultAsync(new LearningEvidence(round.LearnerProfileId,new LearningItemReference(round.TargetItemStableKey),skill,correct,null,Array.Empty<LearningItemReference>(),5m),ct);
        // The result always reveals the full answer by joining its tiles, whether or not the
        // attempt was right.
        return new SpellItRoundResult(correct,string.Concat(round.AnswerTiles));
    }
    /// <summary>
    /// Answer tiles are deduplicated, then padded with shuffled fillers not in the answer until
    /// there are 20 tiles or the fillers run out. For example, 4 distinct answer tiles take up to
    /// 16 fillers, while 25 take none. The whole set is then shuffled, and the ids tile-0 onward
    /// follow the shuffled order, so an id carries no answer position.
    /// </summary>
    private IReadOnlyList<SpellItTile> BuildKeyboard(SpellingForm form, SpellItTileEligibility? eligibility) { var keyboard=form.Tiles.Distinct(StringComparer.Ordinal).ToList(); var fillers=_spelling.GetFillerTiles(form.WritingSystemCode,eligibility).Except(form.Tiles,StringComparer.Ordinal).OrderBy(_=>Random.Shared.Next()); keyboard.AddRange(fillers.Take(Math.Max(0,MinimumKeyboardSize-keyboard.Count))); return keyboard.OrderBy(_=>Random.Shared.Next()).Select((text,index)=>new SpellItTile($"tile-{index}",text)).ToArray(); }
    /// <summary>
    /// Inserts at the front and trims the tail, so with the limit of 12, a thirteenth round drops
    /// the oldest entry.
    /// </summary>
    private void Remember(string stableKey,string skillCode){_recentHistory.Insert(0,new PracticeSelectionHistoryItem(stableKey,skillCode));if(_recentHistory.Count>RecentHistoryLimit)_recentHistory.RemoveRange(RecentHistoryLimit,_recentHistory.Count-RecentHistoryLimit);}
}

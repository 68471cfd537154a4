/*
 * Builds and grades small arithmetic rounds over the numbers 0 to 20, shown in whatever numeral
 * systems the injected providers supply. The constructor collects and validates every system once
 * and keeps them for the service's life. CreateRound picks an operation, derives operands from a
 * chosen answer, renders them in one system's forms and builds four shuffled choices. CheckAnswer
 * grades a selection, and CompleteRoundAsync grades it and, only when it is correct, records
 * reading evidence for each learning item key tied to the round's three numbers.
 */
using Jallenix.Interface.Games;
using Jallenix.Interface.Learning;
using Jallenix.Models.Games;
using Jallenix.Models.Learning;

namespace Jallenix.Games;

public sealed class JallenixMathGameService : IJallenixMathGameService
{
    /// <summary>
    /// Upper bound for operands and answers; each system must therefore supply exactly 21 forms,
    /// for 0 through 20.
    /// </summary>
    private const int MaximumNumber = 20;
    /// <summary>
    /// One correct answer plus three distractors.
    /// </summary>
    private const int ChoiceCount = 4;
    private readonly IReadOnlyList<NumeralSystem> _systems;
    private readonly Random _random;
    private readonly ILearningService _learning;

    /// <summary>
    /// Uses the process-wide Random.Shared; the other overload accepts a caller's Random, for
    /// example a seeded one that makes rounds repeatable.
    /// </summary>
    public JallenixMathGameService(IEnumerable<INumeralSystemProvider> providers, ILearningService learning) : this(providers, learning, Random.Shared) { }

    public JallenixMathGameService(IEnumerable<INumeralSystemProvider> providers, ILearningService learning, Random random)
    {
        ArgumentNullException.ThrowIfNull(providers);
        _random = random ?? throw new ArgumentNullException(nameof(random));
        _learning = learning ?? throw new ArgumentNullException(nameof(learning));
        // Flattened once into an array so validation and storage see the same list.
        var systems = providers.SelectMany(provider => provider.GetSystems()).ToArray();
        foreach (var system in systems)
        {
            // Rejects blank identifying fields or a wrong count of forms; the next check then
            // compares values and texts.
            if (string.IsNullOrWhiteSpace(system.Code) || string.IsNullOrWhiteSpace(system.LanguageCode) || string.IsNullOrWhiteSpace(system.WritingSystemCode) || string.IsNullOrWhiteSpace(system.DisplayName) || system.Numbers.Count != MaximumNumber + 1)
            {
                throw new ArgumentException("Each numeral system must supply distinct number forms for 0 through 20.", nameof(providers));
            }
            // Sorting the values and comparing them with 0..20 catches both gaps and duplicates;
            // texts must be non-blank and ordinally distinct so no two choices look alike, and
            // each form needs at least one non-blank learning key.
            if (!system.Numbers.Select(number => number.Value).Order().SequenceEqual(Enumerable.Range(0, MaximumNumber + 1))
                || system.Numbers.Any(number => string.IsNullOrWhiteSpace(number.Text) || number.LearningItemStableKeys.Count == 0 || number.LearningItemStableKeys.Any(string.IsNullOrWhiteSpace))
                || system.Numbers.Select(number => number.Text).Distinct(StringComparer.Ordinal).Count() != MaximumNumber + 1)
            {
                throw new ArgumentException("Each numeral system must supply distinct number forms for 0 through 20.", nameof(providers));
            }
        }
        // Codes must be unique because CreateRound looks a system up with SingleOrDefault.
        if (systems.Select(system => system.Code).Distinct(StringComparer.Ordinal).Count() != systems.Length)
        {
            throw new ArgumentException("Numeral system codes must be unique.", nameof(providers));
        }
        _systems = Array.AsReadOnly(systems);
    }

    /// <summary>
    /// Exact, case-sensitive match on language code; an unknown code yields an empty array.
    /// </summary>
    public IReadOnlyList<NumeralSystem> GetNumberSystems(string languageCode) => _systems.Where(system => system.LanguageCode == languageCode).ToArray();

    public JallenixMathRound CreateRound(Guid learnerProfileId, string numeralSystemCode, MathPracticeMode mode)
    {
        if (learnerProfileId == Guid.Empty) throw new ArgumentException("Learner profile ID is required.", nameof(learnerProfileId));
        var system = _systems.SingleOrDefault(candidate => candidate.Code == numeralSystemCode) ?? throw new ArgumentException("Unknown numeral system.", nameof(numeralSystemCode));
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        // Any defined mode other than Addition or Subtraction picks one of the two at random for
        // each round.
        var operation = mode switch
        {
            MathPracticeMode.Addition => MathOperation.Addition,
            MathPracticeMode.Subtraction => MathOperation.Subtraction,
            _ => _random.Next(2) == 0 ? MathOperation.Addition : MathOperation.Subtraction
        };
        // The answer is chosen first and the operands derived from it, so all three stay within
        // 0..20.
        var answer = _random.Next(MaximumNumber + 1);
        // Addition: answer 7, first = Next(8), say 3, second 4. Subtraction: answer 7, first =
        // Next(7, 21), say 12, second 5; first ≥ answer keeps second non-negative.
        var firstValue = operation == MathOperation.Addition ? _random.Next(answer + 1) : _random.Next(answer, MaximumNumber + 1);
        var secondValue = operation == MathOperation.Addition ? answer - firstValue : firstValue - answer;
        var forms = system.Numbers.ToDictionary(number => number.Value, number => number.Text);
        // The subtraction sign is the Unicode minus character, not a hyphen.
        var symbol = operation == MathOperation.Addition ? "+" : "−";
        // Ends with "= " so the prompt appends "?" and the solved form appends the answer's text.
        var completedEquation = $"{forms[firstValue]} {symbol} {forms[secondValue]} = ";
        // Distractors are the values nearest the answer, ties broken randomly: answer 10 gives 9,
        // 11 and one of 8 or 12; answer 0 gives 1, 2, 3. The answer is then appended and all four
        // shuffled.
        var choices = Enumerable.Range(0, MaximumNumber + 1)
            .Where(value => value != answer)
            .OrderBy(value => Math.Abs(value - answer)).ThenBy(_ => _random.Next())
            .Take(ChoiceCount - 1)
            .Append(answer)
            .OrderBy(_ => _random.Next())
            .Select(value => new JallenixMathChoice(value, forms[value]))
            .ToArray();
        // Single per value is sound because construction guaranteed each value appears once; keys
        // shared by two numbers are kept once.
        var itemKeys = new[] { firstValue, secondValue, answer }
            .SelectMany(value => system.Numbers.Single(number => number.Value == value).LearningItemStableKeys)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return new JallenixMathRound(learnerProfileId, system.Code, operation, firstValue, secondValue, answer, completedEquation + "?", completedEquation + forms[answer], choices, itemKeys);
    }

    public JallenixMathAnswerResult CheckAnswer(JallenixMathRound round, int selectedValue)
    {
        ArgumentNullException.ThrowIfNull(round);
        // A value outside the round's choices throws rather than counting as wrong.
        if (round.Choices.All(choice => choice.Value != selectedValue)) throw new ArgumentException("Choose one of this round's answers.", nameof(selectedValue));
        return new JallenixMathAnswerResult(selectedValue == round.AnswerValue, round.CompletedEquation);
    }

    public async Task<JallenixMathAnswerResult> CompleteRoundAsync(JallenixMathRound round, int selectedValue, CancellationToken ct)
    {
        var result = CheckAnswer(round, selectedValue);
        // Wrong answers record nothing.
        if (!result.IsCorrect) return result;
        // One awaited call per key, as correct reading evidence with weight one; cancellation
        // partway leaves the earlier keys recorded.
        foreach (var key in round.LearningItemStableKeys.Distinct(StringComparer.Ordinal))
            await _learning.RecordResultAsync(new LearningEvidence(round.LearnerProfileId,
                new LearningItemReference(key), "reading", true, null,
                Array.Empty<LearningItemReference>(), decimal.One), ct);
        return result;
    }
}

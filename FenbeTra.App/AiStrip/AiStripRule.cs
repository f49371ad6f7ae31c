using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace FenbeTra.App.AiStrip;

// AI 생성 서식 제거 규칙.
public sealed class AiStripRule
{
    /// <summary>
    /// Not read by the engine; the AI-strip dialog and the saved preferences name enabled rules by it.
    /// </summary>
    public required string Id { get; init; }       // 고유 식별자
    public required string Label { get; init; }    // 설정 UI에 보여줄 이름
    public required string Group { get; init; }    // 설정 UI의 그룹 이름
    public required AiStripRuleKind Kind { get; init; }
    public bool DefaultEnabled { get; init; }
    /// <summary>AI 서식 제거 대화 상자의 하이라이트에서 매칭된 텍스트 대신 <see cref="Glyph"/>를 표시할지 여부.</summary>
    public bool Invisible { get; init; }
    /// <summary>
    /// The glyph is shown only when Invisible is set. A null glyph prints as "[]".
    /// </summary>
    public string? Glyph { get; init; }
    /// <summary>
    /// Rules without a Pattern are applied by Clean but never highlighted.
    /// </summary>
    public Regex? Pattern { get; init; }
    public Func<Match, string>? Replace { get; init; }
    /// <summary>정규식 치환(Pattern+Replace)으로 표현할 수 없는 규칙 — text를 입력받아 (변환된 text, 적용 횟수)를 낸다. 주어지면 Pattern/Replace보다 우선한다.</summary>
    public Func<string, (string output, int count)>? Apply { get; init; }
}

public sealed class AiStripRuleOption : INotifyPropertyChanged
{
    /// <summary>
    /// The enabled state starts from the rule's default. After that it is held per option and never
    /// written back to the rule.
    /// </summary>
    public AiStripRuleOption(AiStripRule rule) { Rule = rule; _isEnabled = rule.DefaultEnabled; }
    public AiStripRule Rule { get; }
    public string Label => Rule.Label;
    private bool _isEnabled;
    public bool IsEnabled
    {
        get => _isEnabled;
        // Setting the same value again raises no change notification.
        set { if (_isEnabled == value) return; _isEnabled = value; OnPropertyChanged(); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public sealed class AiStripRuleGroup
{
    public required string Name { get; init; }
    public required IReadOnlyList<AiStripRuleOption> Options { get; init; }
    public static IReadOnlyList<AiStripRuleGroup> BuildAll()
    {
        // GroupBy keeps groups in the order each group first appears in AiStripRules.All. Within a
        // group, rules keep their list order.
        return AiStripRules.All
            .Select(r => new AiStripRuleOption(r))
            .ToList()
            .GroupBy(o => o.Rule.Group)
            .Select(g => new AiStripRuleGroup { Name = g.Key, Options = g.ToList() })
            .ToList();
    }
}

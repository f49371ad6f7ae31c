/*
 * Previews how a set of selectable cleanup rules changes a fixed input text. Every option's
 * PropertyChanged handler calls Refresh, which reruns the engine over the enabled rules and
 * redraws the highlighted input, the output and the counts. The All, None and Default buttons
 * raise a suppress flag while they toggle options, so the preview is computed only once. Apply
 * stores the output and the enabled rule ids in ResultText and AppliedRuleIds, then closes with
 * DialogResult true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using FenbeTra.App.AiStrip;

namespace FenbeTra.App
{
    public partial class AiStripDialog : Wpf.Ui.Controls.FluentWindow
    {
        private readonly string _inputText;
        private readonly IReadOnlyList<AiStripRuleGroup> _groups;
        private readonly IReadOnlyList<AiStripRuleOption> _allOptions;
        /// <summary>
        /// While true, Refresh returns at once; it is only set around batch loops.
        /// </summary>
        private bool _suppressRefresh;

        public string? ResultText { get; private set; }

        public IReadOnlyList<string>? AppliedRuleIds { get; private set; }

        public AiStripDialog(string inputText, IReadOnlyCollection<string> initialEnabledRuleIds)
        {
            InitializeComponent();

            _inputText = inputText;
            _groups = AiStripRuleGroup.BuildAll();
            _allOptions = _groups.SelectMany(g => g.Options).ToList();

            foreach (var option in _allOptions)
            {
                // Options whose id is not in the initial set start disabled.
                option.IsEnabled = initialEnabledRuleIds.Contains(option.Rule.Id);
                // The handler is attached after the initial value is set, so loading the options
                // fires no refreshes.
                option.PropertyChanged += (_, _) => Refresh();
            }

            GroupsList.ItemsSource = _groups;
            // A single refresh fills the preview for the initial selection.
            Refresh();
        }

        private void OnSelectAll(object sender, RoutedEventArgs e)
            => SetAll(true);

        private void OnSelectNone(object sender, RoutedEventArgs e)
            => SetAll(false);

        private void OnSelectDefault(object sender, RoutedEventArgs e)
        {
            _suppressRefresh = true;
            foreach (var option in _allOptions)
                option.IsEnabled = option.Rule.DefaultEnabled;
            _suppressRefresh = false;
            Refresh();
        }

        private void SetAll(bool enabled)
        {
            _suppressRefresh = true;
            foreach (var option in _allOptions)
                option.IsEnabled = enabled;
            _suppressRefresh = false;
            Refresh();
        }

        private void Refresh()
        {
            // Batch toggles (All / None / Default) recompute once at the end.
            if (_suppressRefresh)
                return;

            var activeRules = _allOptions.Where(o => o.IsEnabled).Select(o => o.Rule).ToList();
            var result = AiStripEngine.Clean(_inputText, activeRules);
            var marks = AiStripEngine.FindHighlightMarks(_inputText, activeRules);

            BeforeViewer.Document = AiStripHighlightRenderer.Render(_inputText, marks);
            AfterText.Text = result.Output;
            StatsText.Text =
                $"Input: {_inputText.Length:N0} chars · Output: {result.Output.Length:N0} chars · " +
                $"Removed: {result.RemovedCount:N0} · Replaced: {result.ReplacedCount:N0} · " +
                $"Active rules: {activeRules.Count}/{_allOptions.Count}";
            // With no rule changing the text, for example all rules off, there is nothing to
            // apply.
            ApplyButton.IsEnabled = result.Output != _inputText;
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            ResultText = AfterText.Text;
            AppliedRuleIds = _allOptions.Where(o => o.IsEnabled).Select(o => o.Rule.Id).ToList();
            DialogResult = true;
            Close();
        }
    }
}

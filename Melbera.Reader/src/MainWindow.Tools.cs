using System.Windows;
using System.Windows.Controls;

namespace Melbera.Reader;

/// <summary>Tool selection and per-tool right-hand workspace sections.</summary>
public partial class MainWindow {
    private Expander[] MainToolSections => [HandExpander, TextExpander, EraserExpander, CodedTextsExpander, StampsExpander, SignaturesExpander, ElectronicSignatureExpander, PagesExpander, RotationExpander, OcrExpander, TableExpander, SelectExpander];
    /// <summary>
    /// Tools without their own section map to null, which shows NoToolHint unless all tools are
    /// shown.
    /// </summary>
    private Expander? ToolSection(DocumentTool tool) => tool switch {
        DocumentTool.Pan => HandExpander,
        DocumentTool.Text => TextExpander,
        DocumentTool.Eraser => EraserExpander,
        DocumentTool.CodedText => CodedTextsExpander,
        DocumentTool.Stamp => StampsExpander,
        DocumentTool.Signature => SignaturesExpander,
        DocumentTool.SelectText => SelectExpander,
        DocumentTool.CopyTable => TableExpander,
        _ => null
    };

    /// <summary>Shows one tool workspace, with a manual all-tools override in its own view menu.</summary>
    private void UpdateToolPanel() {
        if (!IsInitialized || ToolChoice is null || ToolAppearancePanel is null) return;
        // An inline draft being typed takes precedence over the selected object.
        var active = inlineDraft ?? Selected;
        // Selecting stationery followed by a clicked comment shows commenting controls, not the tool's stationery.
        var section = active is not null && !HandMode && !eraserMode && !tableMode && !selectMode
            ? active.Stamp?.IsSignature == true ? SignaturesExpander : active.Stamp is not null ? StampsExpander
            : lastTool == DocumentTool.CodedText ? CodedTextsExpander : TextExpander
            : toolPanelOverride ?? ToolSection(lastTool);
        // Compared before displayedToolSection is overwritten further down.
        var changed = displayedToolSection != section;
        foreach (var expander in MainToolSections)
            expander.Visibility = showAllTools || ReferenceEquals(expander, section) ? Visibility.Visible : Visibility.Collapsed;
        // Appearance stays with the object being worked on instead of moving between tool panels.
        // When everything is open, it joins a specific text tool rather than being duplicated into stamps or signatures.
        var appearanceSection = ReferenceEquals(section, TextExpander) || ReferenceEquals(section, CodedTextsExpander) || ReferenceEquals(section, StampsExpander) || ReferenceEquals(section, SignaturesExpander)
            ? section : showAllTools ? TextExpander : null;
        FontSizeExpander.Visibility = ReferenceEquals(appearanceSection, TextExpander) || ReferenceEquals(appearanceSection, CodedTextsExpander)
            ? Visibility.Visible : Visibility.Collapsed;
        TextAngleExpander.Visibility = FontSizeExpander.Visibility;
        EditExpander.Visibility = ReferenceEquals(appearanceSection, TextExpander) ? Visibility.Visible : Visibility.Collapsed;
        NoToolHint.Visibility = section is null && !showAllTools ? Visibility.Visible : Visibility.Collapsed;
        ToolExpansionButtons.Visibility = showAllTools ? Visibility.Visible : Visibility.Collapsed;
        // The appearance panel moves only when its host changes. It is reinserted directly after
        // the host within the same StackPanel, and a null host leaves it in place.
        if (!ReferenceEquals(appearanceSection, displayedAppearanceSection) && appearanceSection is not null) {
            var panel = (StackPanel)ToolAppearancePanel.Parent;
            panel.Children.Remove(ToolAppearancePanel);
            panel.Children.Insert(panel.Children.IndexOf(appearanceSection) + 1, ToolAppearancePanel);
        }
        displayedAppearanceSection = appearanceSection;
        if (changed && section is not null) {
            // A new interaction reveals its relevant workspace.
            if (revealActiveTool) section.IsExpanded = true;
            ToolsScroll.ScrollToTop();
        }
        displayedToolSection = section;
        UpdateQuickTools();
        SyncToolAppearance();
        // Prevents the combo's handler from treating this programmatic selection as a user choice.
        // Item tags match section names, or Reading when no section is shown.
        syncingToolChoice = true;
        try {
            ToolChoice.SelectedItem = ToolChoice.Items.OfType<ComboBoxItem>().FirstOrDefault(choice => Equals(choice.Tag, section?.Name ?? nameof(DocumentTool.Reading)));
        } finally { syncingToolChoice = false; }
        // The mode menu only selects what is displayed; document tools remain in their normal order.
        syncingToolView = true;
        // Index 0 is the single-tool view and 1 is all tools.
        try { ToolViewChoice.SelectedIndex = showAllTools ? 1 : 0; }
        finally { syncingToolView = false; }
        if (revealActiveTool && section is not null && !IsFullScreen)
            SetToolsVisible(true);
        revealActiveTool = false;
    }
}

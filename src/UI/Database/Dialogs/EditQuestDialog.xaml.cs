/*
 * Edits a quest's fields and an ordered list of steps, and writes them back to Result only when
 * Save passes validation. The constructor fills the fields and copies each step into the list box.
 * Selecting a step loads its text into StepEditBox, and typing there updates the selected step.
 * The _suppressEdit flag stops text set by code from being written back to a step. Add, remove and
 * move buttons change the list directly. Save renumbers the steps from their list position.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using brimeVel.Client.Core.Database;

namespace brimeVel.Client.UI.Database.Dialogs
{
    /// <summary>
    /// Dialog for adding or editing a quest and its ordered steps.
    /// Passes a Quest with pre-populated Steps; on save, updates Result
    /// and sets DialogResult.
    /// </summary>
    public partial class EditQuestDialog : ThemedWindow
    {
        /// <summary>
        /// True while code, not the user, is setting StepEditBox text, so StepEditBox_TextChanged
        /// skips writing that text into the selected step.
        /// </summary>
        private bool _suppressEdit;

        /// <summary>The quest being edited; updated from the dialog fields on save.</summary>
        public Quest Result { get; private set; }

        /// <summary>Constructor.</summary>
        /// <param name="quest">An existing quest to edit, or a new Quest{} object for adding.</param>
        public EditQuestDialog(Quest quest)
        {
            InitializeComponent();
            Result = quest;

            // An Id of 0 is treated as a new quest.
            Title            = quest.Id == 0 ? "Add Quest" : "Edit Quest";
            NameBox.Text     = quest.Name;
            ZoneBox.Text     = quest.Zone;
            EraBox.Text      = quest.Era;
            StatBox.IsChecked = quest.GivesStat;
            NotesBox.Text    = quest.Notes;

            // Load existing steps
            foreach (QuestStep step in quest.Steps)
                StepsList.Items.Add(new QuestStep
                {
                    QuestId      = step.QuestId,
                    StepOrder    = step.StepOrder,
                    Instruction  = step.Instruction,
                });
        }

        /// <summary>
        /// The flag keeps the loaded text from being written straight back into the same step.
        /// </summary>
        private void StepsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (StepsList.SelectedItem is QuestStep step)
            {
                _suppressEdit = true;
                StepEditBox.Text = step.Instruction;
                _suppressEdit = false;
            }
        }

        /// <summary>
        /// Whatever is typed goes into the selected step, and the list is refreshed so it shows the
        /// new text; with no selection only the refresh runs.
        /// </summary>
        private void StepEditBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressEdit)
                return;

            if (StepsList.SelectedItem is QuestStep step)
                step.Instruction = StepEditBox.Text;

            StepsList.Items.Refresh();
        }

        /// <summary>
        /// An empty box still adds a step with an empty instruction. Selecting the new step loads
        /// its text into the box, and the box is then cleared under the flag so the step keeps its
        /// instruction.
        /// </summary>
        private void OnAddStep(object sender, RoutedEventArgs e)
        {
            var newStep = new QuestStep { Instruction = StepEditBox.Text.Trim() };
            StepsList.Items.Add(newStep);
            StepsList.SelectedItem = newStep;
            _suppressEdit = true;
            StepEditBox.Clear();
            _suppressEdit = false;
        }

        private void OnRemoveStep(object sender, RoutedEventArgs e)
        {
            if (StepsList.SelectedItem is QuestStep step)
                StepsList.Items.Remove(step);
        }

        /// <summary>
        /// An index of 0 (already at the top) or -1 (nothing selected) stops here. From index 2 the
        /// item is removed and put back at 1, and the selection follows it.
        /// </summary>
        private void OnMoveUp(object sender, RoutedEventArgs e)
        {
            int idx = StepsList.SelectedIndex;
            if (idx <= 0)
                return;

            object item = StepsList.Items[idx];
            StepsList.Items.RemoveAt(idx);
            StepsList.Items.Insert(idx - 1, item);
            StepsList.SelectedIndex = idx - 1;
        }

        private void OnMoveDown(object sender, RoutedEventArgs e)
        {
            int idx = StepsList.SelectedIndex;
            // The top bound is Count - 1, the last row. With 3 items, index 2 returns and index 1
            // moves to 2.
            if (idx < 0 || idx >= StepsList.Items.Count - 1)
                return;

            object item = StepsList.Items[idx];
            StepsList.Items.RemoveAt(idx);
            StepsList.Items.Insert(idx + 1, item);
            StepsList.SelectedIndex = idx + 1;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Only the name is required; the other fields may be empty.
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                MessageBox.Show(
                    "Quest Name is required.",
                    "Missing Field",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            Result.Name        = NameBox.Text.Trim();
            Result.Zone        = ZoneBox.Text.Trim();
            Result.Era         = EraBox.Text.Trim();
            // IsChecked is a nullable bool, so an unset checkbox counts as false.
            Result.GivesStat   = StatBox.IsChecked == true;
            Result.Notes       = NotesBox.Text.Trim();

            // Rebuild steps with correct ordinals
            Result.Steps = StepsList.Items.Cast<QuestStep>().Select((s, i) => new QuestStep
            {
                QuestId     = Result.Id,
                StepOrder   = i,
                Instruction = s.Instruction,
            }).ToList();

            // Quest fields change only after this point, so Cancel leaves the passed quest
            // untouched.
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace QualaZo.Common.Settings
{
    /// <summary>
    /// The settings dialog: one editing control per setting of every registered assembly and
    /// instance setting, the comment of the setting in focus and its default value. OK applies
    /// the edited values and saves them; Cancel drops them.
    /// </summary>
    public class SettingsForm : Form
    {
        private readonly List<SettingGroup> m_settingGroups;

        public SettingsForm()
        {
            m_settingGroups = SettingsManager.This.SettingGroups;

            Text = "Settings";
            Width = 640;
            Height = 720;

            SettingsPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = DefaultColors.BackColor };
            CommentTextBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true };
            DefaultValueLabel = new Label { Dock = DockStyle.Top, AutoSize = true };

            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            okButton.Click += HandleOkClick;
            cancelButton.Click += HandleCancelClick;
            AcceptButton = okButton;
            CancelButton = cancelButton;

            var buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttonPanel.Controls.Add(cancelButton);
            buttonPanel.Controls.Add(okButton);

            var infoPanel = new Panel { Dock = DockStyle.Bottom, Height = 90 };
            infoPanel.Controls.Add(CommentTextBox);
            infoPanel.Controls.Add(DefaultValueLabel);

            // Top docking stacks the last added control on top, so the controls are added in
            // reverse order to show the first setting first.
            var controls = new List<Control>();
            foreach (SettingGroup settingGroup in m_settingGroups)
            {
                foreach (Variable variable in settingGroup.VariablesForGui)
                {
                    controls.Add(variable.GetControl(this));
                }
            }
            for (int i = controls.Count - 1; i >= 0; i--)
            {
                SettingsPanel.Controls.Add(controls[i]);
            }

            Controls.Add(SettingsPanel);
            Controls.Add(infoPanel);
            Controls.Add(buttonPanel);
        }

        /// <summary>
        /// The scrolling panel holding the setting controls.
        /// </summary>
        public Panel SettingsPanel { get; private set; }

        /// <summary>
        /// Shows the comment of the setting in focus.
        /// </summary>
        public TextBox CommentTextBox { get; private set; }

        /// <summary>
        /// Shows the default value of the setting in focus.
        /// </summary>
        public Label DefaultValueLabel { get; private set; }

        private void HandleOkClick(object sender, EventArgs e)
        {
            foreach (SettingGroup settingGroup in m_settingGroups)
            {
                settingGroup.UpdateAllVariables();
            }
            SettingsManager.This.SaveAll();
        }

        private void HandleCancelClick(object sender, EventArgs e)
        {
            foreach (SettingGroup settingGroup in m_settingGroups)
            {
                settingGroup.UndoChanges();
            }
        }
    }
}

/*
 * Builds a combo-box editor for a Variable, nested as an outer panel, a sized panel and the combo
 * box, like the other value panels. Enum variables get their member names as items; config-scope
 * variables list the config file variants found in a Config folder beside the settings file, plus
 * the current value if no file matches. Each text or selection change recolors the box against the
 * default text, converts the text through the Variable into its UserInterfaceValue and passes it
 * up the IUiValue parents, and conversion failures are logged. Reset puts the default string back
 * into the text.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using QualaZo.Common.Utilities.Messages;

namespace QualaZo.Common.Settings
{
    /// <summary>
    /// Members other than UpdateUiValue delegate to ComboBoxPanel; array elements get only an
    /// element name label, so m_typeLabel stays null for them.
    /// </summary>
    internal sealed class EnumPanel : Panel, IUiValue, IResetUiValue
    {
        private readonly Label m_typeLabel;
        private Label m_nameLabel;
        private ComboBoxPanel m_comboBoxPanel;

        public EnumPanel(SettingsForm settingsForm, Variable variable)
        {
            if(variable.Parent != null && variable.Parent.IsArray)
            {
                ArrayElement(settingsForm, variable);
                return;
            }

            m_typeLabel = variable.CreateTypeLabel();
            m_nameLabel = variable.CreateNameLabel();

            AutoSize = true;

            Controls.Add(m_comboBoxPanel = new ComboBoxPanel(settingsForm, variable));
            Controls.Add(m_nameLabel);
            Controls.Add(m_typeLabel);
            Dock = DockStyle.Top;
        }

        private void ArrayElement(SettingsForm settingsForm, Variable variable)
        {
            m_nameLabel = variable.CreateArrayElementNameLabel();

            AutoSize = true;

            Controls.Add(m_comboBoxPanel = new ComboBoxPanel(settingsForm, variable));
            Controls.Add(m_nameLabel);

            Dock = DockStyle.Top;
        }

        #region IUiValue implementation

        public Variable Variable
        {
            get { return m_comboBoxPanel.Variable; }
        }

        public Object UiValue
        {
            get { return m_comboBoxPanel.UiValue; }
        }

        public Int32 Index
        {
            get { return m_comboBoxPanel.Index; }
        }

        public void SetStructVariable(Object structVariable)
        {
            m_comboBoxPanel.SetStructVariable(structVariable);
        }

        public void UpdateUiValue()
        {
            if(Parent is IUiValue)
                ((IUiValue) Parent).UpdateUiValue();
        }

        public void Reset()
        {
            m_comboBoxPanel.Reset();
        }
        #endregion

        #region Nested type: ComboBoxPanel

        /// <summary>
        /// Gives the Left-docked combo box a Top-docked row of its own height; its members forward
        /// down to the combo box or up to the parent.
        /// </summary>
        private sealed class ComboBoxPanel : Panel, IUiValue, IResetUiValue
        {
            private readonly ComboBoxVariable m_comboBoxVariable;

            public ComboBoxPanel(SettingsForm settingsForm, Variable variable)
            {
                Controls.Add(m_comboBoxVariable = new ComboBoxVariable(settingsForm, variable));
                Height = m_comboBoxVariable.Height;
                Dock = DockStyle.Top;
            }

            #region IUiValue implementation

            public Variable Variable
            {
                get { return m_comboBoxVariable.Variable; }
            }

            public Object UiValue
            {
                get { return m_comboBoxVariable.UiValue; }
            }

            public Int32 Index
            {
                get { return m_comboBoxVariable.Index; }
            }

            public void SetStructVariable(Object structVariable)
            {
                m_comboBoxVariable.SetStructVariable(structVariable);
            }

            public void UpdateUiValue()
            {
                if(Parent is IUiValue)
                    ((IUiValue) Parent).UpdateUiValue();
            }

            public void Reset()
            {
                m_comboBoxVariable.Reset();
            }
            #endregion

            #region Nested type: ComboBoxVariable

            private sealed class ComboBoxVariable : ComboBox, IUiValue, IResetUiValue
            {
                private readonly Variable m_variable;
                /// <summary>
                /// The default as text, empty when DefaultValue is null; both the highlight and
                /// Reset use this string.
                /// </summary>
                private readonly String m_defaultValue;
                private readonly SettingsForm m_settingsForm;
                private readonly DefaultColors m_defaultColors;
                /// <summary>
                /// Counts exceptions raised in the first block of OnTextChanged.
                /// </summary>
                private Int64 m_nbIgnoredExeptions;

                public ComboBoxVariable(SettingsForm settingsForm, Variable variable)
                {
                    AutoSize = true;
                    Dock = DockStyle.Left;
                    // Config-scope file variants are shown sorted.
                    Sorted = variable.IsConfigScope;
                    AutoCompleteMode = AutoCompleteMode.Suggest;

                    m_defaultColors = new DefaultColors(this);

                    m_variable = variable;
                    m_defaultValue = m_variable.DefaultValue == null ? String.Empty : m_variable.DefaultValue.ToString();
                    m_settingsForm = settingsForm;
                    Enabled = !m_variable.ReadOnly;
                    Visible = !m_variable.Invisible;

                    // Asks for about 10 pixels per character of the current value, capped at 200
                    // and never narrower than the current width; a 12-character value asks for
                    // 120.
                    Width = Math.Max(Width, Math.Min(200, m_variable.Value.ToString().Length * 10));

                    if(m_variable.Type.IsEnum)
                    {
                        // GetFields returns the public fields; the IsSpecialName test drops the
                        // enum's value__ instance field, leaving one item per member.
                        FieldInfo[] fields = m_variable.Type.GetFields();
                        foreach(FieldInfo info in fields)
                            if(info.IsPublic && !info.IsSpecialName)
                                Items.Add(info.Name);
                    }
                    else if(m_variable.IsConfigScope)
                    {
                        // For a settings file "App.exe.config", prefix becomes "App.exe ", and a
                        // file "App.exe Test.config" in the Config subfolder becomes the item
                        // "Test"; the file name must end in ".config" for the cut to be right.
                        String prefix = System.IO.Path.GetFileName(m_variable.AssemblySetting.FileName);
                        if(prefix != null)
                        {
                            prefix = prefix.Substring(0, prefix.Length - ".config".Length) + " ";

                            String dir = System.IO.Path.GetDirectoryName(m_variable.AssemblySetting.FileName) + "\\Config\\";
                            // A missing Config folder yields no files instead of an exception.
                            String[] files = !Directory.Exists(dir) ? new string[0] : Directory.GetFiles(System.IO.Path.GetDirectoryName(m_variable.AssemblySetting.FileName) + "\\Config\\", prefix + "*.config");

                            String currentFile = (String)m_variable.Value;
                            Boolean found = false;
                            foreach(String file in files)
                            {
                                String fileName = System.IO.Path.GetFileName(file);
                                if(fileName != null)
                                {
                                    string item = fileName.Substring(prefix.Length);

                                    item = item.Substring(0, item.Length - ".config".Length);
                                    Items.Add(item);

                                    if(item == currentFile)
                                        found = true;
                                }
                            }

                            // Ensures the current value is in the list even when no matching file
                            // exists.
                            if(!found)
                                Items.Add(currentFile);
                        }
                    }

                    // Set after the items and m_defaultColors exist because the assignment raises
                    // OnTextChanged, which uses them and m_variable; Parent is still null, so the
                    // update stops at the Variable.
                    Text = m_variable.UserInterfaceValue.ToString();

                    m_defaultColors.SetColors(Text == m_defaultValue);
                }

                protected override void OnTextChanged(EventArgs e)
                {
                    base.OnTextChanged(e);

                    try
                    {
                        // Empty text clears the selection and the caret moves to the end; failures
                        // in this block are only counted.
                        if(Text.Length == 0)
                            SelectedIndex = -1;

                        m_defaultColors.SetColors(Text == m_defaultValue);
                        SelectionStart = Text.Length;
                    }
                    catch
                    {
                        m_nbIgnoredExeptions++;
                    }

                    try
                    {
                        // UiValue converts Text through the Variable, so partly typed or unknown
                        // text can throw; the error is logged with the path and text and typing
                        // continues.
                        UpdateUiValue();
                    }
                    catch(Exception exception)
                    {
                        Log.LogError(SettingsInterop.SourceName, String.Format("Bad Entry in: {0} - {1}", m_variable.Path, Text), exception);
                    }
                }

                protected override void OnSelectedValueChanged(EventArgs e)
                {
                    base.OnSelectedValueChanged(e);

                    // A pick from the list recolors and updates the Variable in the same way as
                    // typing.
                    m_defaultColors.SetColors(Text == m_defaultValue);

                    try
                    {
                        UpdateUiValue();
                    }
                    catch(Exception exception)
                    {
                        Log.LogError(SettingsInterop.SourceName, String.Format("Bad Entry in: {0} - {1}", m_variable.Path, Text), exception);
                    }
                }

                protected override void OnGotFocus(EventArgs e)
                {
                    base.OnGotFocus(e);
                    m_settingsForm.DefaultValueLabel.Text = m_defaultValue;
                    if(m_variable.Comment != null)
                        m_settingsForm.CommentTextBox.Text = m_variable.Comment;
                }

                protected override void OnLostFocus(EventArgs e)
                {
                    base.OnLostFocus(e);
                    m_settingsForm.DefaultValueLabel.Text = String.Empty;
                    m_settingsForm.CommentTextBox.Text = String.Empty;
                    try
                    {
                        // The converted result is not kept; a failing conversion is logged with
                        // the path and the selected value.
                        m_variable.ConvertValue(Text);
                    }
                    catch(Exception exception)
                    {
                        Log.LogError(SettingsInterop.SourceName, String.Format("Cannot update value: {0} - {1}", m_variable.Path, SelectedValue), exception);
                    }
                }

                protected override void OnMouseDown(MouseEventArgs elementArgs)
                {
                    base.OnMouseDown(elementArgs);
                    m_settingsForm.CommentTextBox.Text = String.IsNullOrEmpty(m_variable.Comment) ? "No comments for this variable" : m_variable.Comment;
                }
                #region IUiValue Members

                public Variable Variable
                {
                    get { return m_variable; }
                }

                public Object UiValue
                {
                    // Converted again on every read, so each caller gets the parsed value for the
                    // current text, or the conversion error.
                    get { return m_variable.ConvertValue(Text); }
                }

                public Int32 Index
                {
                    get
                    {
                        // Same "[n]" parsing as the other panels; meaningful only for an array
                        // element.
                        String temp = m_variable.Path.Substring(m_variable.Path.LastIndexOf('[') + 1);

                        return Convert.ToInt32(temp.Substring(0, temp.Length - 1));
                    }
                }

                #endregion IUiValue Members

                #region IStructVariable Members

                public void SetStructVariable(Object structVariable)
                {
                    m_variable.SetInstanceValue(structVariable, UiValue);
                }

                #endregion IStructVariable Members

                public void UpdateUiValue()
                {
                    m_variable.UserInterfaceValue = UiValue;

                    if(Parent is IUiValue)
                        ((IUiValue) Parent).UpdateUiValue();
                }

                public void Reset()
                {
                    // Assigning the default text goes through OnTextChanged, which recolors the
                    // box and updates the Variable.
                    Text = m_defaultValue;
                }
            }
            #endregion
        }
        #endregion
    }
}

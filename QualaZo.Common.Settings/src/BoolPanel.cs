/*
 * Builds the checkbox editor for a Boolean Variable in three layers: an outer panel with name and
 * type labels (only an element name label inside an array), a panel sized to the checkbox, and the
 * checkbox itself. Each toggle recolors the checkbox against the default, stores Checked as the
 * Variable's UserInterfaceValue and passes the change up the chain of IUiValue parents, so an
 * enclosing array rebuilds its own value. Reset runs downward from the outer panel and assigns the
 * default to Checked, which triggers the same change path. Focus and mouse events fill the
 * settings form's default-value label and comment box.
 */
using System;
using System.Windows.Forms;
using QualaZo.Common.Utilities.Messages;

namespace QualaZo.Common.Settings
{
    /// <summary>
    /// Value, index, struct and reset members delegate to CheckBoxPanel; UpdateUiValue only
    /// forwards upward.
    /// </summary>
    internal sealed class BoolPanel : Panel, IUiValue, IResetUiValue
    {
        /// <summary>
        /// Stays null for array elements, which get only an element name label.
        /// </summary>
        private readonly Label _typeLabel;
        private Label _nameLabel;
        private CheckBoxPanel _checkBoxPanel;

        public BoolPanel(SettingsForm pSettingsForm, Variable pVariable)
        {
            // Array elements skip the type label and use a name label built for elements.
            if(pVariable.Parent != null && pVariable.Parent.IsArray)
            {
                ArrayElement(pSettingsForm, pVariable);
                return;
            }

            _typeLabel = pVariable.CreateTypeLabel();
            _nameLabel = pVariable.CreateNameLabel();

            AutoSize = true;

            Controls.Add(_checkBoxPanel = new CheckBoxPanel(pSettingsForm, pVariable));
            Controls.Add(_nameLabel);
            Controls.Add(_typeLabel);
            Dock = DockStyle.Top;
        }

        private void ArrayElement(SettingsForm pSettingsForm, Variable pVariable)
        {
            _nameLabel = pVariable.CreateArrayElementNameLabel();

            AutoSize = true;

            Controls.Add(_checkBoxPanel = new CheckBoxPanel(pSettingsForm, pVariable));
            Controls.Add(_nameLabel);

            Dock = DockStyle.Top;
        }

        #region IUiValue implementation

        public Variable Variable
        {
            get { return _checkBoxPanel.Variable; }
        }

        public Object UiValue
        {
            get { return _checkBoxPanel.UiValue; }
        }

        public Int32 Index
        {
            get { return _checkBoxPanel.Index; }
        }

        public void SetStructVariable(Object pStruct)
        {
            _checkBoxPanel.SetStructVariable(pStruct);
        }

        public void UpdateUiValue()
        {
            if(Parent is IUiValue)
                ((IUiValue) Parent).UpdateUiValue();
        }

        public void Reset()
        {
            _checkBoxPanel.Reset();
        }
        #endregion

        #region Nested type: CheckBoxPanel

        /// <summary>
        /// Gives the Left-docked checkbox a Top-docked row of its own height; its members forward
        /// down to the checkbox or up to the parent.
        /// </summary>
        private sealed class CheckBoxPanel : Panel, IUiValue, IResetUiValue
        {
            private readonly CheckBoxVariable _checkBoxVariable;

            public CheckBoxPanel(SettingsForm pSettingsForm, Variable pVariable)
            {
                _checkBoxVariable = new CheckBoxVariable(pSettingsForm, pVariable);
                Height = _checkBoxVariable.Height;

                Controls.Add(_checkBoxVariable);
                Dock = DockStyle.Top;
            }

            #region IUiValue implementation

            public Variable Variable
            {
                get { return _checkBoxVariable.Variable; }
            }

            public Object UiValue
            {
                get { return _checkBoxVariable.UiValue; }
            }

            public Int32 Index
            {
                get { return _checkBoxVariable.Index; }
            }

            public void SetStructVariable(Object pStruct)
            {
                _checkBoxVariable.SetStructVariable(pStruct);
            }

            public void UpdateUiValue()
            {
                if(Parent is IUiValue)
                    ((IUiValue) Parent).UpdateUiValue();
            }

            public void Reset()
            {
                _checkBoxVariable.Reset();
            }
            #endregion

            #region Nested type: CheckBoxVariable

            private sealed class CheckBoxVariable : CheckBox, IUiValue, IResetUiValue
            {
                private readonly Variable _variable;
                /// <summary>
                /// Read by unboxing DefaultValue, so the Variable must carry a non-null Boolean
                /// default or construction throws.
                /// </summary>
                private readonly Boolean _defaultValue;
                private readonly SettingsForm _settingsForm;
                private readonly DefaultColors _defaultColors;

                public CheckBoxVariable(SettingsForm pSettingsForm, Variable pVariable)
                {
                    AutoSize = true;
                    Dock = DockStyle.Left;

                    _defaultColors = new DefaultColors(this);

                    _variable = pVariable;
                    _defaultValue = (Boolean) _variable.DefaultValue;
                    // A read-only Variable shows a disabled checkbox, so the user cannot change
                    // it.
                    Enabled = !_variable.ReadOnly;
                    Visible = !_variable.Invisible;
                    _settingsForm = pSettingsForm;
                    // Assigned last because a change here raises OnCheckedChanged, which needs
                    // _defaultColors, _defaultValue and _variable; Parent is still null, so the
                    // update stops at the Variable.
                    Checked = (Boolean) _variable.UserInterfaceValue;

                    _defaultColors.SetColors(Checked == _defaultValue);
                }

                protected override void OnCheckedChanged(EventArgs e)
                {
                    base.OnCheckedChanged(e);

                    _defaultColors.SetColors(Checked == _defaultValue);
                    // Runs on every change, whether it comes from the user or from Reset.
                    UpdateUiValue();
                }

                protected override void OnGotFocus(EventArgs e)
                {
                    base.OnGotFocus(e);
                    // Shows the default as "True" or "False".
                    _settingsForm.DefaultValueLabel.Text = _defaultValue.ToString();
                    if(_variable.Comment != null)
                        _settingsForm.CommentTextBox.Text = _variable.Comment;
                }

                protected override void OnLostFocus(EventArgs e)
                {
                    base.OnLostFocus(e);
                    _settingsForm.DefaultValueLabel.Text = String.Empty;
                    _settingsForm.CommentTextBox.Text = String.Empty;
                    try
                    {
                        // The converted result is not kept; any exception is logged with the
                        // Variable's path and the checked state instead of escaping the focus
                        // event.
                        _variable.ConvertValue(Checked.ToString());
                    }
                    catch(Exception exception)
                    {
                        Log.LogError(SettingsInterop.SourceName, String.Format("Cannot update value: {0} - {1}", _variable.Path, Checked), exception);
                    }
                }

                protected override void OnMouseDown(MouseEventArgs e)
                {
                    base.OnMouseDown(e);
                    _settingsForm.CommentTextBox.Text = String.IsNullOrEmpty(_variable.Comment) ? "No comments for this variable" : _variable.Comment;
                }
                #region IUiValue Members

                public Variable Variable
                {
                    get { return _variable; }
                }

                public Object UiValue
                {
                    get { return Checked; }
                }

                public Int32 Index
                {
                    get
                    {
                        // Same "[n]" parsing as the array panel; meaningful only when this
                        // checkbox edits an array element.
                        String temp = _variable.Path.Substring(_variable.Path.LastIndexOf('[') + 1);

                        return Convert.ToInt32(temp.Substring(0, temp.Length - 1));
                    }
                }

                #endregion IUiValue Members

                #region IStructVariable Members

                public void SetStructVariable(Object pStruct)
                {
                    _variable.SetInstanceValue(pStruct, UiValue);
                }

                #endregion IStructVariable Members

                public void UpdateUiValue()
                {
                    _variable.UserInterfaceValue = UiValue;

                    if(Parent is IUiValue)
                        ((IUiValue) Parent).UpdateUiValue();
                }

                public void Reset()
                {
                    // Goes through OnCheckedChanged, so colors and the Variable update as they do
                    // for a click; no event fires when the value already matches.
                    Checked = _defaultValue;
                }
            }
            #endregion
        }
        #endregion
    }
}

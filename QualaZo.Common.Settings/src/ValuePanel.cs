/*
 * Shows a single-value setting as a text box with type and name labels, nested in two panels that
 * forward every IUiValue and Reset call to it. Each text change recolours the box against the
 * default, converts the text through the Variable, stores it in UserInterfaceValue and passes
 * UpdateUiValue up the parent chain. Leaving the box checks the text against the Variable's
 * regular expression and its Minimum and Maximum. A bad entry is marked orange and bold and
 * reported in a message box. Focus and mouse events fill the SettingsForm's default-value label
 * and comment box.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using QualaZo.Common.Utilities.Messages;
using QualaZo.Common.Utilities.RegexUtilities;

namespace QualaZo.Common.Settings
{
    internal sealed class ValuePanel : Panel, IUiValue, IResetUiValue
    {
        private readonly Label _typeLabel;
        private Label _nameLabel;
        
        private TextBoxPanel _textBoxPanel;

        #region Constructor

        public ValuePanel(SettingsForm pSettingsForm, Variable pVariable)
        {
            // Check if element of array without variable name.
            if (pVariable.Parent != null && pVariable.Parent.IsArray)
            {
                ArrayElement(pSettingsForm, pVariable);
                return;
            }
            // Non-array variables get type and name labels; array elements get only an element
            // name label.
            _typeLabel = pVariable.CreateTypeLabel();
            _nameLabel = pVariable.CreateNameLabel();

            AutoSize = true;
            Controls.Add(_textBoxPanel = new TextBoxPanel(pSettingsForm, pVariable));
            Controls.Add(_nameLabel);
            Controls.Add(_typeLabel);
            Dock = DockStyle.Top;//Otherwise variables covers labels
        }

        private void ArrayElement(SettingsForm pSettingsForm, Variable pVariable)
        {
            _nameLabel = pVariable.CreateArrayElementNameLabel();

            AutoSize = true;
            Controls.Add(_textBoxPanel = new TextBoxPanel(pSettingsForm, pVariable));
            Controls.Add(_nameLabel);
            Dock = DockStyle.Top;//Otherwise variables covers labels
        }

        #endregion

        #region Implementation of IUiValue
        public Variable Variable
        {
            get { return _textBoxPanel.Variable; }
        }

        public object UiValue
        {
            get { return _textBoxPanel.UiValue; }
        }

        public int Index
        {
            get { return _textBoxPanel.Index; }
        }

        public void SetStructVariable(object pStruct)
        {
            _textBoxPanel.SetStructVariable(pStruct);
        }

        public void UpdateUiValue()
        {
            if (Parent is IUiValue)
                ((IUiValue)Parent).UpdateUiValue();
        }

        #endregion

        #region Implementation of IResetUiValue

        public void Reset()
        {
            _textBoxPanel.Reset();
        }

        #endregion

        #region TextBoxPanel class

        private sealed class TextBoxPanel : Panel, IUiValue, IResetUiValue
        {
            private readonly TextBoxVariable _textBoxVariable;

            #region Constructor

            public TextBoxPanel(SettingsForm pSettingsForm, Variable pVariable)
            {
                Controls.Add(_textBoxVariable = new TextBoxVariable(pSettingsForm, pVariable));
                Height = _textBoxVariable.Height;
                Dock = DockStyle.Top;//Otherwise variables covers labels
            }

            #endregion

            #region Implementation of IUiValue

            public Variable Variable
            {
                get { return _textBoxVariable.Variable; }
            }

            public object UiValue
            {
                get { return _textBoxVariable.UiValue; }
            }

            public int Index
            {
                get { return _textBoxVariable.Index; }
            }

            public void SetStructVariable(object pStruct)
            {
                _textBoxVariable.SetStructVariable(pStruct);
            }

            public void UpdateUiValue()
            {
                if (Parent is IUiValue)
                    ((IUiValue) Parent).UpdateUiValue();
            }

            #endregion

            #region Implementation of IResetUiValue

            public void Reset()
            {
                _textBoxVariable.Reset();
            }

            #endregion

            #region TextBoxVariable class

            /// <summary>
            /// Edits the value as text; every change is converted and pushed up at once, while
            /// validation messages wait until focus leaves.
            /// </summary>
            private sealed class TextBoxVariable : TextBox, IUiValue, IResetUiValue
            {
                private readonly Variable _variable;
                private readonly string _defaultValue;
                private readonly SettingsForm _settingsForm;
                private readonly DefaultColors _defaultColors;
                private Font _invalidFont;

                #region Constructor
                
                public TextBoxVariable(SettingsForm pSettingsForm, Variable pVariable)
                {
                    // String settings span the full width; other types dock left at the text box's
                    // default width.
                    Dock = (pVariable.Type == typeof(string)) ? DockStyle.Top : DockStyle.Left;
                    _defaultColors = new DefaultColors(this);

                    _variable = pVariable;
                    _defaultValue = (pVariable.DefaultValue != null) ? pVariable.DefaultValue.ToString() : string.Empty;
                    // Setting Text to new text raises OnTextChanged, so _defaultColors, _variable
                    // and _defaultValue must already be assigned; _settingsForm is only used by
                    // focus and mouse handlers, so it can come last.
                    Text = (_variable.UserInterfaceValue != null) ? _variable.UserInterfaceValue.ToString() : string.Empty;

                    _defaultColors.SetColors(Text == _defaultValue);

                    // Initial validation only recolours a bad entry; no message box appears while
                    // the form is being built.
                    ValidateEntry(_variable, false);
                    // Runs after ValidateEntry so a read-only box keeps dark grey text even when
                    // its value is marked invalid.
                    CheckReadOnly(_variable);

                    Visible = !_variable.Invisible;
                    _settingsForm = pSettingsForm;
                }

                private void CheckReadOnly(Variable pVariable)
                {
                    ReadOnly = pVariable.ReadOnly;
                    if (pVariable.ReadOnly)
                    {
                        ForeColor = Color.DarkGray;
                    }
                }
                #endregion

                #region Overrides for changed/lostFocus/gotFocus/mouseDown

                protected override void OnTextChanged(EventArgs e)
                {
                    base.OnTextChanged(e);
                    _defaultColors.SetColors(Text == _defaultValue);

                    try
                    {
                        // Any exception from conversion or from the parent chain is logged, so
                        // half-typed input does not break editing; the previously stored value
                        // then stays.
                        UpdateUiValue();
                    }
                    catch(Exception ex)
                    {
                        Log.LogError(SettingsInterop.SourceName, string.Format("Bad Entry in: {0} - {1}", _variable.Path, Text), ex);
                    }
                }

                protected override void OnGotFocus(EventArgs e)
                {
                    base.OnGotFocus(e);

                    _settingsForm.DefaultValueLabel.Text = _defaultValue;

                    // Unlike the checklist, the comment box gets a placeholder when there is no
                    // comment.
                    _settingsForm.CommentTextBox.Text = string.IsNullOrEmpty(_variable.Comment)
                        ? "No comments for this variable"
                        : _variable.Comment;
                }

                protected override void OnLostFocus(EventArgs e)
                {
                    base.OnLostFocus(e);

                    // Invalid text is already marked and reported, so no conversion is attempted.
                    if (!ValidateEntry(_variable, true))
                        return;

                    try
                    {
                        // The converted result is discarded; this call only logs text that passes
                        // validation but still cannot be converted.
                        _variable.ConvertValue(Text);
                    }
                    catch (Exception ex)
                    {
                        Log.LogError(SettingsInterop.SourceName, string.Format("Cannot update value: {0} - {1}", _variable.Path, Text), ex);
                    }
                }

                private bool ValidateEntry(Variable pVariable, bool pShowMessageBox)
                {
                    // Text that fails the regular expression is still accepted when it equals the
                    // default's text, so a default outside the pattern never shows as bad.
                    if (!RegexUtility.IsValidExpression(pVariable.RegularExpression, Text) &&
                        (pVariable.DefaultValue == null || pVariable.DefaultValue.ToString() != Text))
                    {
                        SetInvalidEntryColor();
                        
                        if(pShowMessageBox)
                            MessageBox.Show(string.Format("Bad Entry in: {0} - {1}", pVariable.Path, Text));

                        return false;
                    }
                    
                    if (!CheckRange(pVariable, pShowMessageBox))
                        return false;

                    return true;
                }

                private bool CheckRange(Variable pVariable, bool pShowMessageBox)
                {
                    // A null variable counts as out of range. Empty text skips the range check, as
                    // does text that fails the pattern, which from ValidateEntry happens only when
                    // it equals the default.
                    if (pVariable == null)
                        return false;

                    // if String parsing is not necessary.
                    if (!RegexUtility.IsValidExpression(_variable.RegularExpression, Text) || Text == string.Empty)
                        return true;

                    double lValue;
                    // Parsed with the invariant culture and NumberStyles.Any, so "1,000.5" reads
                    // as 1000.5; text that is not a number passes unchecked.
                    if (!double.TryParse(Text, NumberStyles.Any, CultureInfo.InvariantCulture, out lValue))
                        return true;

                    // NaN means no bound. Example: Minimum 0, Maximum 10 and Text "12" pass this
                    // check but fail the next one.
                    if (!double.IsNaN(pVariable.Minimum) && lValue < pVariable.Minimum)
                    {
                        SetInvalidEntryColor();

                        if (pShowMessageBox)
                            MessageBox.Show(string.Format("Entry : {0} smaller than expected : {1}.", lValue, pVariable.Minimum));
                        
                        return false;
                    }

                    if (!double.IsNaN(pVariable.Maximum) && lValue > pVariable.Maximum)
                    {
                        SetInvalidEntryColor();

                        if (pShowMessageBox)
                            MessageBox.Show(string.Format("Entry : {0} greater than expected : {1}.", lValue, pVariable.Maximum));
                        
                        return false;
                    }

                    return true;
                }

                private void SetInvalidEntryColor()
                {
                    BackColor = Color.Orange;
                    ForeColor = Color.Black;
                    // The bold font is created once from the current font and reused on later
                    // invalid entries.
                    if (_invalidFont == null)
                        _invalidFont = new Font(Font, FontStyle.Bold);
                    Font = _invalidFont;
                }
                
                protected override void OnMouseDown(MouseEventArgs e)
                {
                    base.OnMouseDown(e);

                    _settingsForm.CommentTextBox.Text = string.IsNullOrEmpty(_variable.Comment)
                        ? "No comments for this variable"
                        : _variable.Comment;
                }
                #endregion

                #region Implementation of IUiValue

                public Variable Variable
                {
                    get { return _variable; }
                }

                public object UiValue
                {
                    get
                    {
                        // Empty text for a non-string type converts as "0", so a cleared box
                        // stores the value of "0"; strings convert as typed, empty included.
                        return _variable.Type == typeof(string) || Text.Length != 0
                                   ? _variable.ConvertValue(Text)
                                   : _variable.ConvertValue("0");
                    }
                }

                public int Index
                {
                    get
                    {
                        // Text after the last '[' minus its final character: "list[7]" gives 7;
                        // requires a Path ending in [n].
                        var lIndex = _variable.Path.Substring(_variable.Path.LastIndexOf('[') + 1);
                        return Convert.ToInt32(lIndex.Substring(0, lIndex.Length - 1));
                    }
                }

                public void SetStructVariable(object pStruct)
                {
                    // Writes this member into a struct instance that an enclosing struct control
                    // is rebuilding.
                    _variable.SetInstanceValue(pStruct, UiValue);
                }

                public void UpdateUiValue()
                {
                    // Stores the converted text, then notifies the enclosing IUiValue, which may
                    // rebuild and store its own value.
                    _variable.UserInterfaceValue = UiValue;

                    if (Parent is IUiValue)
                        ((IUiValue)Parent).UpdateUiValue();
                }


                public void Reset()
                {
                    // When the text differs, assigning it raises OnTextChanged, which recolours
                    // the box and stores the default through UpdateUiValue.
                    Text = _defaultValue;
                }

                #endregion
            }

            #endregion
        }

        #endregion
    }
}

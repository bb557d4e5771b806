/*
 * Builds the settings editor for an array-typed Variable: an outer panel wraps a group box that
 * holds a length spinner, a "Length" label, one child editor per element and, for collapsible
 * arrays, an Expand toggle. Element editors come from Variable.GetControl on a child Variable for
 * each element, so element types get their matching panels, including nested arrays. Changing the
 * length rebuilds the element controls from the current values, writes the resized array into the
 * Variable's UserInterfaceValue and passes the update up the chain of IUiValue parents. Reset
 * requests go the other way: the spinner forwards them through its panel to the group box, which
 * restores the whole default array.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using QualaZo.Common.Settings.Properties;
using QualaZo.Common.Utilities.Messages;

namespace QualaZo.Common.Settings
{
    /// <summary>
    /// Outer row for an array setting; value, index, struct and reset members delegate to the group
    /// box, and UpdateUiValue only forwards upward.
    /// </summary>
    internal sealed class ArrayPanel : Panel, IUiValue, IResetUiValue
    {
        /// <summary>
        /// Stays null when the constructor takes the array-element path, because ArrayElement
        /// cannot assign a readonly field.
        /// </summary>
        private readonly Label _typeLabel;
        private GroupBoxArrayVariable _groupBoxArrayVariable;

        public ArrayPanel(SettingsForm pSettingsForm, Variable pVariable)
        {
            // An array that is itself an element of an array gets no type label and takes its
            // visibility from Invisible in ArrayElement.
            if(pVariable.Parent != null && pVariable.Parent.IsArray)
            {
                ArrayElement(pSettingsForm, pVariable);
                return;
            }

            _typeLabel = pVariable.CreateTypeLabel();
            _typeLabel.Visible = !pVariable.Invisible;

            AutoSize = true;

            Controls.Add(_groupBoxArrayVariable = new GroupBoxArrayVariable(pSettingsForm, pVariable));
            Controls.Add(_typeLabel);
            Dock = DockStyle.Top;
        }

        private void ArrayElement(SettingsForm pSettingsForm, Variable pVariable)
        {
            AutoSize = true;

            Controls.Add(_groupBoxArrayVariable = new GroupBoxArrayVariable(pSettingsForm, pVariable));

            Dock = DockStyle.Top;

            Visible = !pVariable.Invisible;
        }

        #region IUiValue implementation

        public Variable Variable
        {
            get { return _groupBoxArrayVariable.Variable; }
        }

        public Object UiValue
        {
            get { return _groupBoxArrayVariable.UiValue; }
        }

        public Int32 Index
        {
            get { return _groupBoxArrayVariable.Index; }
        }

        public void SetStructVariable(Object pStruct)
        {
            _groupBoxArrayVariable.SetStructVariable(pStruct);
        }

        /// <summary>
        /// Only forwards to the parent: the group box has already stored the rebuilt array on its
        /// Variable before calling here.
        /// </summary>
        public void UpdateUiValue()
        {
            if(Parent is IUiValue)
                ((IUiValue) Parent).UpdateUiValue();
        }

        public void Reset()
        {
            _groupBoxArrayVariable.Reset();
        }
        #endregion

        #region Nested type: GroupBoxArrayVariable

        /// <summary>
        /// Holds the spinner panel, the length label, the optional Expand and the element controls;
        /// _controls mirrors only the element controls so they can be rebuilt while the spinner and
        /// label survive each rebuild.
        /// </summary>
        private sealed class GroupBoxArrayVariable : GroupBox, IUiValue, IUiExpanded, IResetUiValue
        {
            private readonly SettingsForm _settingsForm;
            private readonly Variable _variable;
            /// <summary>
            /// Null when the Variable's default is not an array, and Reset then leaves zero
            /// elements and a length of 0.
            /// </summary>
            private readonly Array _defaultValue;
            private Label _lengthLabel;
            private NumericUpDownPanel _numericUpDownPanel;
            private List<Control> _controls;
            /// <summary>
            /// Set while UpdateUI rebuilds, so that UpdateUI setting the spinner's length does not
            /// re-enter the ValueChanged handler.
            /// </summary>
            private Boolean _insideUpdateUI;

            private Int32 Length
            {
                get { return _numericUpDownPanel.Length; }
            }

            #region IUiValue implementation

            public Variable Variable
            {
                get { return _variable; }
            }

            public Object UiValue
            {
                get
                {
                    // The result has the spinner's current length, not the number of element
                    // controls, so it already reflects a length the user has just changed.
                    Array result = _variable.CloneDefaultArray(Length);

                    for(Int32 i = 0; i < Controls.Count; i++)
                    {
                        // The spinner panel, the length label and Expand are not IUiValue and are
                        // skipped.
                        if(!(Controls[i] is IUiValue))
                            continue;

                        Int32 index = ((IUiValue) Controls[i]).Index;

                        // Growing from 2 to 3 fills slots 0 and 1 from their editors and leaves
                        // slot 2 as CloneDefaultArray supplied it; shrinking from 3 to 2 drops the
                        // editor with Index 2 through this bounds check.
                        if(index < result.Length)
                            result.SetValue(((IUiValue) Controls[i]).UiValue, index);
                    }

                    return result;
                }
            }

            public Int32 Index
            {
                get
                {
                    // Parses the trailing "[n]" of the Path: for "Items[3]" the text after the
                    // last '[' is "3]", and cutting the closing bracket gives 3; the property is
                    // meaningful only for a Variable that is an array element.
                    String temp = _variable.Path.Substring(_variable.Path.LastIndexOf('[') + 1);

                    return Convert.ToInt32(temp.Substring(0, temp.Length - 1));
                }
            }

            #endregion IUiValue implementation

            #region IStructVariable implementation

            public void SetStructVariable(Object pStruct)
            {
                _variable.SetInstanceValue(pStruct, UiValue);
            }

            #endregion IStructVariable implementation

            public void UpdateUiValue()
            {
                // Stores the rebuilt array on the Variable, then passes the change up to any
                // IUiValue parent.
                _variable.UserInterfaceValue = UiValue;

                if(Parent is IUiValue)
                    ((IUiValue) Parent).UpdateUiValue();
            }

            public void Reset()
            {
                // Rebuilds all elements from the default array, so the length and every element
                // value return to the default.
                UpdateUI(_defaultValue);
            }

            public GroupBoxArrayVariable(SettingsForm pSettingsForm, Variable pVariable)
            {
                _variable = pVariable;
                _defaultValue = _variable.DefaultValue as Array;
                _settingsForm = pSettingsForm;
                // SetStartupConfiguration creates _numericUpDownPanel, so the handler can only be
                // attached after it.
                SetStartupConfiguration();
                _numericUpDownPanel.ValueChanged += HandleNumericUpDownVariableValueChanged;

                Text = _variable.LabelName + String.Format(": Array of {0}", Variable.TypeName(_variable.Type.GetElementType()));

                Visible = !pVariable.Invisible;
            }

            #region ToggleIsExpanded

            public void ToggleIsExpanded()
            {
                // The Variable holds the expanded state; the toggled value it returns drives
                // element visibility.
                Boolean isExpanded = _variable.ToggleIsExpanded();

                SuspendLayout();
                // Element controls fill the first Count - 3 slots, followed by the spinner panel,
                // the length label and Expand; this method is reached through Expand, so
                // subtracting 3 leaves only the elements.
                for(Int32 element = 0; element < Controls.Count - 3; element++)
                    Controls[element].Visible = isExpanded;

                ResumeLayout();
            }
            #endregion

            private void SetStartupConfiguration()
            {
                // Reads the Variable's current UI value; a null or non-array value produces no
                // element controls.
                Array versionArray = _variable.UserInterfaceValue as Array;

                _controls = new List<Control>();

                _lengthLabel = new Label();
                _lengthLabel.AutoSize = true;
                _lengthLabel.Text = "Length";
                _lengthLabel.Dock = DockStyle.Left;
                _lengthLabel.Visible = !_variable.Invisible;

                _numericUpDownPanel = new NumericUpDownPanel(_settingsForm, _variable);
                _numericUpDownPanel.Visible = !_variable.Invisible;

                // Each element gets a child Variable built from this Variable, its index and its
                // value, and that child supplies the control.
                if(versionArray != null)
                    for(Int32 i = 0; i < versionArray.Length; i++)
                        _controls.Add(new Variable(_variable, i, versionArray.GetValue(i)).GetControl(_settingsForm));

                AutoSize = true;
                FlatStyle = FlatStyle.System;
                // Elements are added last to first; WinForms docks later-added Top controls
                // higher, so element 0 sits directly under the spinner and the rest follow in
                // index order.
                for(Int32 i = _controls.Count - 1; i >= 0; i--)
                {
                    _controls[i].Visible = _variable.IsExpanded;
                    Controls.Add(_controls[i]);
                }

                Controls.Add(_numericUpDownPanel);
                Controls.Add(_lengthLabel);

                // Expand is added only for collapsible arrays that have at least one element, and
                // because it is added last it docks above the spinner.
                if(_variable.Collapsible && _numericUpDownPanel.Length > 0)
                    Controls.Add(new Expand(this));

                Dock = DockStyle.Top;

                Visible = !_variable.Invisible;
            }

            private void HandleNumericUpDownVariableValueChanged(object sender, EventArgs e)
            {
                // Ignores changes that UpdateUI itself causes by setting the spinner's length.
                if(_insideUpdateUI)
                    return;

                // Expands a collapsed array so that the elements shown after the rebuild are
                // visible.
                if(!_variable.IsExpanded)
                    _variable.ToggleIsExpanded();

                // UiValue already has the new length, so the rebuild keeps existing element values
                // and only adds or drops slots at the end.
                UpdateUI(UiValue as Array);
            }

            private void UpdateUI(Array pArray)
            {
                _insideUpdateUI = true;

                // Element controls are recreated from pArray instead of reused, so each one gets a
                // fresh child Variable for its index.
                _controls.Clear();

                if(pArray != null)
                    for(Int32 i = 0; i < pArray.Length; i++)
                        _controls.Add(new Variable(_variable, i, pArray.GetValue(i)).GetControl(_settingsForm));

                // Setting Length raises the spinner's ValueChanged, which the _insideUpdateUI flag
                // turns into a no-op.
                _numericUpDownPanel.Length = _controls.Count;
                SuspendLayout();
                // Old element controls and any Expand are disposed; the spinner panel and the
                // length label are kept and re-added after Clear.
                for(Int32 i = Controls.Count - 1; i >= 0; i--)
                    if(Controls[i] != _numericUpDownPanel && Controls[i] != _lengthLabel)
                        Controls[i].Dispose();
                Controls.Clear();
                for(Int32 i = _controls.Count - 1; i >= 0; i--)
                {
                    _controls[i].Visible = _variable.IsExpanded;
                    Controls.Add(_controls[i]);
                }

                Controls.Add(_numericUpDownPanel);
                Controls.Add(_lengthLabel);

                // A new Expand is created because the previous one was disposed above.
                if(_variable.Collapsible && _numericUpDownPanel.Length > 0)
                    Controls.Add(new Expand(this));

                // Pushes the rebuilt array to the Variable and up the parent chain before layout
                // resumes.
                UpdateUiValue();

                ResumeLayout();
                _insideUpdateUI = false;
            }

            #region Nested type: NumericUpDownPanel

            /// <summary>
            /// Gives the Left-docked spinner a Top-docked row of its own height and re-raises the
            /// spinner's ValueChanged for the group box.
            /// </summary>
            private sealed class NumericUpDownPanel : Panel, IResetUiValue
            {
                private readonly NumericUpDownVariable _numericUpDownVariable;

                public Int32 Length
                {
                    get { return (Int32) _numericUpDownVariable.Value; }
                    set { _numericUpDownVariable.Value = value; }
                }

                public event EventHandler ValueChanged;

                /// <summary>
                /// Forwards to the group box, which resets the whole array rather than only the
                /// length.
                /// </summary>
                public void Reset()
                {
                    ((IResetUiValue)Parent).Reset();
                }

                public NumericUpDownPanel(SettingsForm pSettingsForm, Variable pVariable)
                {
                    Controls.Add(_numericUpDownVariable = new NumericUpDownVariable(pSettingsForm, pVariable));
                    Height = _numericUpDownVariable.Height;
                    _numericUpDownVariable.ValueChanged += HandleNumericUpDownVariableValueChanged;

                    Dock = DockStyle.Top;
                }

                private void HandleNumericUpDownVariableValueChanged(Object sender, EventArgs e)
                {
                    // Re-raised with the spinner as sender; with no subscriber nothing happens.
                    if(ValueChanged != null)
                        ValueChanged(sender, e);
                }

                #region Nested type: NumericUpDownVariable

                /// <summary>
                /// Spinner for array length, limited to 0..100, or up to the stored length if that is
                /// larger. It is highlighted when the length
                /// differs from the default length; element values are not compared.
                /// </summary>
                private sealed class NumericUpDownVariable : NumericUpDown, IResetUiValue
                {
                    private readonly Variable _variable;
                    private readonly Array _defaultValue;
                    /// <summary>
                    /// 0 when there is no default array, so a null default and an empty default
                    /// both count as "default" only at length 0.
                    /// </summary>
                    private readonly Int32 _defaultLength;
                    private readonly SettingsForm _settingsForm;
                    private readonly DefaultColors _defaultColors;

                    /// <summary>
                    /// Climbs through the spinner panel to the group box, which restores the
                    /// default array.
                    /// </summary>
                    public void Reset()
                    {
                        ((IResetUiValue)Parent).Reset();
                    }

                    public NumericUpDownVariable(SettingsForm pSettingsForm, Variable pVariable)
                    {
                        AutoSize = true;
                        Dock = DockStyle.Left;

                        _defaultColors = new DefaultColors(this);

                        _variable = pVariable;
                        _defaultValue = _variable.DefaultValue as Array;
                        _defaultLength = _defaultValue == null ? 0 : _defaultValue.Length;
                        _settingsForm = pSettingsForm;
                        Minimum = 0;
                        Maximum = 100;
                        Increment = 1;
                        Array lengthArray = _variable.Value as Array;
                        // A stored array longer than 100 raises Maximum to its length so the Value
                        // assignment below stays in range; for example, 150 elements give a range
                        // of 0..150.
                        if(lengthArray != null && lengthArray.Length > Maximum)
                            Maximum = lengthArray.Length;
                        Value = lengthArray == null ? 0 : lengthArray.Length;

                        _defaultColors.SetColors(Value == _defaultLength);
                    }

                    protected override void OnValueChanged(EventArgs e)
                    {
                        base.OnValueChanged(e);
                        _defaultColors.SetColors(Value == _defaultLength);

                        // Parent is null while the constructor sets Value; once the spinner is
                        // placed, Parent.Parent is the group box, so the whole array scrolls into
                        // view.
                        if(Parent != null)
                            _settingsForm.SettingsPanel.ScrollControlIntoView(Parent.Parent);

                        // Focuses the spinner after each change, so OnGotFocus shows its default
                        // and comment if focus was elsewhere.
                        Select();
                    }

                    protected override void OnGotFocus(EventArgs e)
                    {
                        base.OnGotFocus(e);

                        if(_defaultValue != null)
                        {
                            // A default of {1, 2} is shown as "Length: 2 { 1, 2 }", and an empty
                            // default as "Length: 0 { }".
                            string defaultValue = String.Format("Length: {0} ", _defaultValue.Length) + "{";
                            for(Int32 num = 0; num < _defaultValue.Length; num++)
                                defaultValue += String.Format(num == 0 ? " {0}" : ", {0}", _defaultValue.GetValue(num));

                            defaultValue += " }";
                            _settingsForm.DefaultValueLabel.Text = defaultValue;
                        }
                        else
                            _settingsForm.DefaultValueLabel.Text = "null";

                        // A null comment leaves the comment box unchanged; OnMouseDown shows a
                        // placeholder text instead.
                        if(_variable.Comment != null)
                            _settingsForm.CommentTextBox.Text = _variable.Comment;
                    }

                    protected override void OnLostFocus(EventArgs e)
                    {
                        base.OnLostFocus(e);
                        _settingsForm.DefaultValueLabel.Text = String.Empty;
                        _settingsForm.CommentTextBox.Text = String.Empty;
                    }

                    protected override void OnMouseDown(MouseEventArgs e)
                    {
                        base.OnMouseDown(e);
                        _settingsForm.CommentTextBox.Text = String.IsNullOrEmpty(_variable.Comment) ? "No comments for this variable" : _variable.Comment;
                    }
                }
                #endregion
            }
            #endregion
        }
        #endregion
    }
}

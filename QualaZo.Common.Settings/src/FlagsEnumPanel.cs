/*
 * Shows an enum-typed setting as a checklist with one checkbox per public member name of its type,
 * with labels above it, nested in three layers of controls. The innermost list rebuilds the value
 * from the checked names when a box changes or focus leaves. It stores that value in the
 * Variable's UserInterfaceValue and calls UpdateUiValue on its parent. The two outer panels pass
 * that call upward and pass every IUiValue and Reset call down to the list.
 */
using System;
using System.Text;
using System.Windows.Forms;
using QualaZo.Common.Utilities.EnumUtility;
using QualaZo.Common.Utilities.Messages;

namespace QualaZo.Common.Settings
{
    internal sealed class FlagsEnumPanel : Panel, IUiValue, IResetUiValue
    {
        private readonly Label _typeLabel;
        private Label _nameLabel;
        
        private CheckedListBoxPanel _checkedListBoxPanel;

        #region Constructor
        
        /// <summary>
        /// Elements of an array variable take the ArrayElement path and get only an element name
        /// label; all other variables get a type label and a name label.
        /// </summary>
        public FlagsEnumPanel(SettingsForm pSettingsForm, Variable pVariable)
        {
            //Check if element of array with variable name.
            if (pVariable.Parent != null && pVariable.Parent.IsArray)
            {
                ArrayElement(pSettingsForm, pVariable);
                return;
            }
            
            _typeLabel = pVariable.CreateTypeLabel();
            _nameLabel = pVariable.CreateNameLabel();

            AutoSize = true;
            // With Dock set to Top, WinForms docks the last added control first, so the type label
            // sits at the top, the name label below it and the list panel last.
            Controls.Add(_checkedListBoxPanel = new CheckedListBoxPanel(pSettingsForm, pVariable));
            Controls.Add(_nameLabel);
            Controls.Add(_typeLabel);
            Dock = DockStyle.Top;//Otherwise variables covers labels
        }

        private void ArrayElement(SettingsForm pSettingsForm, Variable pVariable)
        {
            _nameLabel = pVariable.CreateArrayElementNameLabel();

            AutoSize = true;
            Controls.Add(_checkedListBoxPanel = new CheckedListBoxPanel(pSettingsForm, pVariable));
            Controls.Add(_nameLabel);
            Dock = DockStyle.Top;//Otherwise variables covers labels
        }

        #endregion

        #region Implementation of IUiValue

        public Variable Variable
        {
            get { return _checkedListBoxPanel.Variable; }
        }

        public object UiValue
        {
            get { return _checkedListBoxPanel.UiValue; }
        }

        public int Index
        {
            get { return _checkedListBoxPanel.Index; }
        }

        public void SetStructVariable(object pStruct)
        {
            _checkedListBoxPanel.SetStructVariable(pStruct);
        }

        public void UpdateUiValue()
        {
            // When the call comes from the list, the value is already stored; this only passes the
            // call on to an enclosing IUiValue, if there is one.
            if (Parent is IUiValue)
                ((IUiValue)Parent).UpdateUiValue();
        }

        #endregion

        #region Implementation of IResetUiValue

        public void Reset()
        {
            _checkedListBoxPanel.Reset();
        }

        #endregion

        #region CheckedListBoxPanel class

        private sealed class CheckedListBoxPanel : Panel, IUiValue, IResetUiValue
        {
            private readonly CheckedListBoxVariable _checkedListBoxVariable;

            #region Constructor

            public CheckedListBoxPanel(SettingsForm pSettingsForm, Variable pVariable)
            {
                Controls.Add(_checkedListBoxVariable = new CheckedListBoxVariable(pSettingsForm, pVariable));
                // PreferredHeight is the combined height of all items, so the whole list shows
                // without scrolling.
                Height = _checkedListBoxVariable.PreferredHeight + 8; //8 for the padding.
                Dock = DockStyle.Top;//Otherwise variables covers labels
            }

            #endregion

            #region Implementation of IUiValue
            
            public Variable Variable
            {
                get { return _checkedListBoxVariable.Variable; }
            }

            public object UiValue
            {
                get { return _checkedListBoxVariable.UiValue; }
            }

            public int Index
            {
                get { return _checkedListBoxVariable.Index; }
            }

            public void SetStructVariable(object pStruct)
            {
                _checkedListBoxVariable.SetStructVariable(pStruct);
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
                _checkedListBoxVariable.Reset();
            }

            #endregion

            #region CheckedListBoxVariable class

            /// <summary>
            /// One checkbox per public field name of the variable's type; the checked names are
            /// joined into the text that ConvertValue turns into the value.
            /// </summary>
            private sealed class CheckedListBoxVariable : CheckedListBox, IUiValue, IResetUiValue
            {
                private readonly Variable _variable;
                private readonly string _defaultValue;
                private readonly SettingsForm _settingsForm;
                private readonly DefaultColors _defaultColors;

                #region Constructor

                public CheckedListBoxVariable(SettingsForm pSettingsForm, Variable pVariable)
                {
                    Dock = DockStyle.Left;
                    // Items are alphabetical, so positions do not follow declaration order; the
                    // code only looks items up by name or by an event's own index.
                    Sorted = true;
                    CheckOnClick = true;
                    BorderStyle = BorderStyle.FixedSingle;
                    
                    // _defaultColors, _variable and _defaultValue are assigned before SetValue
                    // runs below, because checking items raises OnItemCheck, which uses all three.
                    _defaultColors = new DefaultColors(this);
                    _variable = pVariable;
                    // A null default becomes the empty string, so the default colours then apply
                    // only when the value text is empty too.
                    _defaultValue = (_variable.DefaultValue != null)
                                 ? _variable.DefaultValue.ToString()
                                 : string.Empty;
                    
                    Enabled = !_variable.ReadOnly;
                    Visible = !_variable.Invisible;
                    _settingsForm = pSettingsForm;

                    //Use the fields to populate the items array.
                    foreach (var lFieldInfo in _variable.Type.GetFields())
                    {
                        // For an enum, GetFields also returns the instance field value__ that
                        // holds the number; it is marked as a special name, so only the member
                        // names become items.
                        if (lFieldInfo.IsPublic && !lFieldInfo.IsSpecialName)
                        {
                            Items.Add(lFieldInfo.Name);
                        }
                    }

                    //Set the checked flag based on the value field.
                    var lValueString = _variable.UserInterfaceValue.ToString();
                    // The value's ToString text is split back into names; the default colours
                    // apply when that text equals the default's text.
                    SetValue(lValueString);
                    _defaultColors.SetColors(lValueString == _defaultValue);
                }

                /// <summary>
                /// Clears every check, then checks each name from the split text; each check state
                /// that actually changes goes through OnItemCheck.
                /// </summary>
                private void SetValue(string pValueString)
                {
                    var lNames = EnumUtility.Split(pValueString);

                    //Uncheck all.
                    for (var i = 0; i < Items.Count; i++)
                    {
                        SetItemChecked(i, false);
                    }

                    foreach (var lName in lNames)
                    {
                        if (lName.Length == 0) 
                            continue;

                        // A name with no matching item gives -1 and is ignored, so unknown names
                        // never throw.
                        var lIndex = Items.IndexOf(lName);
                        if (lIndex != -1)
                        {
                            SetItemCheckState(lIndex, CheckState.Checked);
                        }
                    }
                }

                #endregion

                #region Overrides for checked/lost/gotFocus/mouseDown

                /// <summary>
                /// ItemCheck runs before the check state changes, so the text is built from
                /// CheckedItems adjusted by the event; a conversion failure is logged and leaves
                /// the previous value and colours in place.
                /// </summary>
                protected override void OnItemCheck(ItemCheckEventArgs pItemCheckEventArgs)
                {
                    base.OnItemCheck(pItemCheckEventArgs);

                    try
                    {
                        _variable.UserInterfaceValue = _variable.ConvertValue(GetTextFromUI(pItemCheckEventArgs));
                        _defaultColors.SetColors(_variable.UserInterfaceValue.ToString() == _defaultValue);
                    }
                    catch (Exception ex)
                    {
                        Log.LogError(SettingsInterop.SourceName, string.Format("Bad Entry in: {0} - {1}", _variable.Path, Text), ex);
                    }
                }

                /// <summary>
                /// With an event, the toggled item is dropped if it is checked now and re-added if
                /// its new state is Checked. Example: with A checked, checking B gives A then B;
                /// unchecking A gives an empty string. With null, all checked names are joined.
                /// </summary>
                private string GetTextFromUI(ItemCheckEventArgs pItemCheckEventArgs)
                {
                    var lBuilder = new StringBuilder();
                    foreach (string lItem in CheckedItems)
                    {
                        if (pItemCheckEventArgs == null || 
                            (pItemCheckEventArgs.CurrentValue != CheckState.Checked || (string)Items[pItemCheckEventArgs.Index] != lItem))
                        {
                            EnumUtility.Append(lBuilder, lItem);
                        }
                    }
                    
                    if (pItemCheckEventArgs != null && pItemCheckEventArgs.NewValue == CheckState.Checked)
                    {
                        EnumUtility.Append(lBuilder, (string)Items[pItemCheckEventArgs.Index]);
                    }

                    return lBuilder.ToString();
                }

                protected override void OnGotFocus(EventArgs e)
                {
                    base.OnGotFocus(e);

                    // The comment box is only overwritten when the variable has a comment;
                    // otherwise it keeps its earlier text.
                    _settingsForm.DefaultValueLabel.Text = _defaultValue;

                    if (_variable.Comment != null)
                    {
                        _settingsForm.CommentTextBox.Text = _variable.Comment;
                    }
                }

                protected override void OnLostFocus(EventArgs e)
                {
                    base.OnLostFocus(e);

                    _settingsForm.DefaultValueLabel.Text = string.Empty;
                    _settingsForm.CommentTextBox.Text = string.Empty;
                    // Clears the shared form fields and pushes the current value up the parent
                    // chain once more.
                    UpdateUiValue();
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
                    get { return _variable.ConvertValue(GetTextFromUI(null)); }
                }

                public int Index
                {
                    get
                    {
                        // Takes the text after the last '[' and drops its final character:
                        // "Root.Items[3]" gives "3]", then 3. Valid only for a Path ending in [n].
                        var lIndex = _variable.Path.Substring(_variable.Path.LastIndexOf('[') + 1);
                        return Convert.ToInt32(lIndex.Substring(0, lIndex.Length - 1));
                    }
                }

                public void SetStructVariable(object pStruct)
                {
                    // Writes the current list value into a struct instance that an enclosing
                    // struct control is rebuilding.
                    _variable.SetInstanceValue(pStruct, UiValue);
                }

                public void UpdateUiValue()
                {
                    _variable.UserInterfaceValue = UiValue;

                    if (Parent is IUiValue)
                        ((IUiValue)Parent).UpdateUiValue();
                }

                #endregion

                #region Implementation of IResetUiValue

                public void Reset()
                {
                    // Rechecks the names in the default text; items that change state run
                    // OnItemCheck, which stores the value.
                    SetValue(_defaultValue);
                }

                #endregion
            }

            #endregion
        }

        #endregion
    }
}

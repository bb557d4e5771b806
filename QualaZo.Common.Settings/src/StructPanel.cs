/*
 * Shows a struct-valued setting as a group box holding one child control per member, built from
 * the Variable's StructVariables. Children report a change by calling UpdateUiValue on the group
 * box. The group box then rebuilds the whole struct by cloning the default struct and letting each
 * child write its own member through SetStructVariable, stores the result and passes the call to
 * its own parent. Reset and expand/collapse also fan out from the group box to its children, while
 * the outer StructPanel adds a type label and forwards every call to the group box.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace QualaZo.Common.Settings
{
    internal sealed class StructPanel : Panel, IUiValue, IResetUiValue
    {
        private readonly Label _typeLabel;

        private GroupBoxStructVariable _groupBoxStructVariable;

        #region Constructor
        
        /// <summary>
        /// Array elements skip the type label; the group box caption, LabelName, names them.
        /// </summary>
        public StructPanel(SettingsForm pSettingsForm, Variable pVariable)
        {
            //Check if element of array with variable name.
            if (pVariable.Parent != null && pVariable.Parent.IsArray)
            {
                ArrayElement(pSettingsForm, pVariable);
                return;
            }

            _typeLabel = pVariable.CreateTypeLabel();

            AutoSize = true;
            // Added before the type label, so Top docking places the type label above the group
            // box.
            Controls.Add(_groupBoxStructVariable = new GroupBoxStructVariable(pSettingsForm, pVariable));
            Controls.Add(_typeLabel);
            Dock = DockStyle.Top; //Otherwise variables covers labels
        }

        private void ArrayElement(SettingsForm pSettingsForm, Variable pVariable)
        {
            AutoSize = true;
            Controls.Add(_groupBoxStructVariable = new GroupBoxStructVariable(pSettingsForm, pVariable));
            Dock = DockStyle.Top;//Otherwise variables covers labels
        }

        #endregion

        #region Implementation of IUiValue

        public Variable Variable
        {
            get { return _groupBoxStructVariable.Variable; }
        }

        public object UiValue
        {
            get { return _groupBoxStructVariable.UiValue; }
        }

        public int Index
        {
            get { return _groupBoxStructVariable.Index; }
        }

        public void SetStructVariable(object pStruct)
        {
            _groupBoxStructVariable.SetStructVariable(pStruct);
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
            _groupBoxStructVariable.Reset();
        }

        #endregion

        #region GroupBoxStructVariable class

        private sealed class GroupBoxStructVariable : GroupBox, IUiValue, IUiExpanded, IResetUiValue
        {
            private readonly Variable _variable;
            private readonly SettingsForm _settingsForm;

            private List<Control> _controls;

            #region Constructor

            public GroupBoxStructVariable(SettingsForm pSettingsForm, Variable pVariable)
            {
                _variable = pVariable;
                _settingsForm = pSettingsForm;

                SetStartupConfiguration();
                Text = _variable.LabelName;
            }

            private void SetStartupConfiguration()
            {
                // One child control per member, built from the current UserInterfaceValue through
                // each member variable's GetControl.
                var lVariables = _variable.StructVariables(_variable.UserInterfaceValue);
                _controls = new List<Control>();

                for (var i = 0; i < lVariables.Count; i++)
                {
                    _controls.Add(lVariables[i].GetControl(_settingsForm));
                }
                AutoSize = true;
                FlatStyle = FlatStyle.System;

                // Added in reverse so that, with Top docking, the first member ends up highest.
                for (var i = (_controls.Count - 1); i >= 0; i--)
                {
                    // Children start shown or hidden according to the variable's stored IsExpanded
                    // state.
                    _controls[i].Visible = _variable.IsExpanded;
                    Controls.Add(_controls[i]);
                }
                if (_variable.Collapsible)
                {
                    // Added last, so it is the final entry in Controls; ToggleIsExpanded relies on
                    // that to leave it visible.
                    Controls.Add(new Expand(this));
                }
                Dock = DockStyle.Top; //Otherwise variables covers labels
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
                    // Starting from a copy of the default means each child overwrites only its own
                    // member. Nested struct children build their own struct the same way and set
                    // it as one member.
                    var lStruct = _variable.CloneDefaultStruct();
                    //The properties of a structure can be changed long after the creation of the panel.
                    //The properites must be re-assigned to the structure;
                    for (var i = 0; i < Controls.Count; i++)
                    {
                        if (Controls[i] is IUiValue)
                            ((IUiValue)Controls[i]).SetStructVariable(lStruct);
                    }
                    return lStruct;
                }
            }

            public int Index
            {
                get
                {
                    // Same parsing as the other panels: "s[2]" gives 2; needs a Path ending in
                    // [n].
                    var lIndex = _variable.Path.Substring(_variable.Path.LastIndexOf('[') + 1);
                    return Convert.ToInt32(lIndex.Substring(0, lIndex.Length - 1));
                }
            }

            public void SetStructVariable(object pStruct)
            {
                _variable.SetInstanceValue(pStruct, UiValue);
            }

            public void UpdateUiValue()
            {
                // Reached from a child's UpdateUiValue: the whole struct is rebuilt and stored,
                // then the call climbs further, so one edit rebuilds every enclosing struct.
                _variable.UserInterfaceValue = UiValue;

                if (Parent is IUiValue)
                    ((IUiValue)Parent).UpdateUiValue();
            }

            #endregion

            #region Implementation of IResetUiValue

            public void Reset()
            {
                // Each resettable child resets itself, which recurses through nested structs.
                for (var i = 0; i < Controls.Count; i++)
                {
                    if (Controls[i] is IResetUiValue)
                        ((IResetUiValue)Controls[i]).Reset();
                }
            }

            #endregion

            #region Implementation of IUiExpanded

            public void ToggleIsExpanded()
            {
                var lIsExpanded = _variable.ToggleIsExpanded();

                SuspendLayout();
                // Stops one short of the end to skip the Expand control added last; SuspendLayout
                // batches the visibility changes into one layout pass.
                for (var i = 0; i < (Controls.Count - 1); i++)
                {
                    Controls[i].Visible = lIsExpanded;
                }
                ResumeLayout();
            }

            #endregion
        }
        #endregion
    }
}

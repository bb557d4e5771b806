namespace QualaZo.Common.Settings
{
    /// <summary>
    /// Represents a group of variables/fields from an assembly or from a class instance.
    /// </summary>
    public abstract class SettingGroup
    {
        public abstract VariableList<Variable> VariablesForGui { get; }

        public abstract VariableList<Variable> VariablesForXml { get; }

        public abstract void SaveScopeIndependentFile(SettingsModificationLog settingsModificationLog, string path = null);

        public void UndoChanges()
        {
            foreach (Variable variable in VariablesForGui)
            {
                variable.UserInterfaceValue = null;
            }
        }

        public void UpdateAllVariables()
        {
            foreach (Variable variable in VariablesForGui)
            {
                variable.UpdateValue();
            }
        }

        protected void AssertAbsenceOfIllegalObfuscatedSetting(System.Reflection.Assembly assembly)
        {
            // We use strings to identify a dotfuscated assembly here.
            // We do not want our product to depend on the dotfuscator assemblies because we don't distribute them.
            bool dotFuscated = false;

            // loop through all the attributes in the assembly
            foreach (object attribute in assembly.GetCustomAttributes(false))
            {
                // is this a dotfuscated assembly?
                if (attribute.GetType().FullName == "DotfuscatorAttribute")
                {
                    dotFuscated = true;
                    break;
                }
            }

            foreach (Variable variable in VariablesForXml)
            {
                variable.AssertAbsenceOfIllegalObfuscatedSetting(dotFuscated);
            }
        }
    }
}

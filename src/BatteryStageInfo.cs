using System.Linq;
using System.Reflection;
using BGC.Parameters;
using BGC.Scripting;

/// <summary>
/// Declares one stage of a battery. A new stage starts with each [DisplayInputField] property set to
/// the initial value that the class's display attribute of the same name declares.
/// </summary>
public abstract class BatteryStageInfo
{
    protected BatteryStageInfo()
    {
        FieldDisplayAttribute[] displays = GetType().GetCustomAttributes<FieldDisplayAttribute>(true).ToArray();
        foreach (PropertyInfo property in GetType().GetProperties())
        {
            DisplayInputFieldAttribute inputField = property.GetCustomAttribute<DisplayInputFieldAttribute>();
            FieldDisplayAttribute display = displays.FirstOrDefault(d => d.fieldName == inputField?.fieldName);
            if (display != null)
            {
                property.SetValue(this, display.InitialValue);
            }
        }
    }

    public abstract string DisplayStageTypeText { get; }
    public abstract string DisplayText { get; }
    public abstract string DisplayName { get; }
    public abstract bool IsTestable { get; }
    public abstract bool IsVisualizable { get; }
    public abstract bool UsesStandardEditor { get; }

    public abstract bool CurrentValuesValid();

    public abstract bool GetShouldRun(GlobalRuntimeContext globalContext);

    public abstract void UpdateStateVarRectifier(InputRectificationContainer rectifier);
}

// Replacements for small parts of the BGC tools: the protocol position (BGC.Study.ProtocolManager),
// the settings menu's stored settings (BGC.Settings.BaseSettingsMenu), GeneralMath.Clamp, the
// scripting runtime context and the parameter display attributes of battery stages.
using System;
using BGC.Users;

namespace BGC.Study
{
    public static class ProtocolManager
    {
        /// <summary>The position of the running element in the protocol.</summary>
        public static int ElementNumber { get; set; }
    }
}

namespace BGC.Settings
{
    public abstract class BaseSettingsMenu
    {
        /// <summary>The stored setting; false when it was never set.</summary>
        public static bool GetSettingBool(string key) => PlayerData.GlobalData.GetBool(key, false);

        public static int GetSettingInt(string key, int defaultValue) => PlayerData.GlobalData.GetInt(key, defaultValue);
    }
}

namespace BGC.Mathematics
{
    public static class GeneralMath
    {
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
    }
}

namespace BGC.Scripting
{
    /// <summary>The scripting runtime's global context; nothing of it is read here.</summary>
    public class GlobalRuntimeContext
    {
    }
}

namespace BGC.Parameters
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PropertyChoiceTitleAttribute : Attribute
    {
        public readonly string title;

        public PropertyChoiceTitleAttribute(string title, string serializationString = "")
        {
            this.title = title;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PropertyChoiceInfoAttribute : Attribute
    {
        public readonly string info;

        public PropertyChoiceInfoAttribute(string info)
        {
            this.info = info;
        }
    }

    /// <summary>Declares an editable field of a class: its name and its initial value.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public abstract class FieldDisplayAttribute : Attribute
    {
        public readonly string fieldName;

        protected FieldDisplayAttribute(string fieldName, string displayTitle)
        {
            this.fieldName = fieldName;
        }

        public abstract object InitialValue { get; }
    }

    public class BoolDisplayAttribute : FieldDisplayAttribute
    {
        public readonly bool initial;

        public BoolDisplayAttribute(string fieldName, string displayTitle, bool initial) : base(fieldName, displayTitle)
        {
            this.initial = initial;
        }

        public override object InitialValue => initial;
    }

    /// <summary>Binds a property to the field display of the same name.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DisplayInputFieldAttribute : Attribute
    {
        public readonly string fieldName;

        public DisplayInputFieldAttribute(string fieldName)
        {
            this.fieldName = fieldName;
        }
    }

    /// <summary>Collects the rules that correct entered values; no stage here adds any.</summary>
    public class InputRectificationContainer
    {
    }
}

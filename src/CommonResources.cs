/*
 * Passes its arguments unchanged to user32's SendMessage, and uses reflection to read the
 * [DefaultValue] or [Description] attribute from the field that declares an enum value.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CommonResources
{
    public enum PROGRESS_MESSAGE
    {
        TXT,
        START,
        STEP,
        END
    }

    public class CommonFunctions
    {
        /// <summary>
        /// user32.dll exists only on Windows, so calling SendMessage elsewhere fails when the
        /// import is resolved.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr User32SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        public IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam)
        {
            return User32SendMessage(hWnd, Msg, wParam, lParam);
        }

        /// <summary>
        /// The [DefaultValue] of an enum value, or null when it has none.
        /// </summary>
        public string GetEnumDefaultValue(Enum Value)
        {
            DefaultValueAttribute Attribute = GetAttribute<DefaultValueAttribute>(Value);
            // A [DefaultValue] whose value is not a string also gives null here.
            return Attribute == null ? null : Attribute.Value as string;
        }

        /// <summary>
        /// The [Description] of an enum value, else the value as text.
        /// </summary>
        public string GetEnumDescriptionFromValue(Enum Value)
        {
            DescriptionAttribute Attribute = GetAttribute<DescriptionAttribute>(Value);
            return Attribute == null ? Value.ToString() : Attribute.Description;
        }

        private T GetAttribute<T>(Enum Value) where T : Attribute
        {
            // A value with no field of its own, such as (DEV_TYPE)5, has ToString "5", so GetField
            // returns null and both readers fall back.
            var Field = Value.GetType().GetField(Value.ToString());
            return Field == null ? null : (T)Attribute.GetCustomAttribute(Field, typeof(T));
        }
    }
}

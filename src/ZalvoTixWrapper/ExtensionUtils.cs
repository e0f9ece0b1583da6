using Autodesk.DesktopConnector.API;
using System;
using System.ComponentModel;

namespace ZalvoTix
{
    public static class ExtensionUtils
    {
        /// <summary>
        /// The struct constraint also admits non-enum structs, so the enum check runs at runtime. A
        /// flags combination such as "A, B" matches no member and falls back to ToString.
        /// </summary>
        public static string GetDescription<T>(this T enumerationValue)
        where T : struct
        {
            Type type = enumerationValue.GetType();
            if (!type.IsEnum)
            {
                throw new ArgumentException("EnumerationValue must be of Enum type", "enumerationValue");
            }

            //Tries to find a DescriptionAttribute for a potential friendly name
            //for the enum
            var memberInfo = type.GetMember(enumerationValue.ToString());
            if (memberInfo != null && memberInfo.Length > 0)
            {
                var attributes = memberInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

                if (attributes != null && attributes.Length > 0)
                {
                    //Pull out the description value
                    return ((DescriptionAttribute)attributes[0]).Description;
                }
            }
            //If we have no description attribute, just return the ToString of the enum
            return enumerationValue.ToString();

        }

        /// <summary>
        /// Exact, case-sensitive match. Null or unknown text gives Undefined.
        /// </summary>
        public static DriveType Desc2DriveType(string description)
        {
            foreach (DriveType value in Enum.GetValues(typeof(DriveType)))
            {
                if (value.GetDescription().Equals(description))
                    return value;
            }
            return DriveType.Undefined;
        }


    }
}

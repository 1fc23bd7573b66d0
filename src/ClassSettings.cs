using System;
using System.Configuration;
using System.Globalization;
using System.Reflection;

namespace PuzzleSolver
{
	public abstract class ClassSettings
	{
		static ClassSettings()
		{
			InitClass(typeof(ClassSettings));
		}

		protected static void InitClass(Type type)
		{
			foreach ( MemberInfo mi in type.GetMembers(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) )
			{
				if ( mi.MemberType == MemberTypes.Field )
				{
					FieldInfo fi = (FieldInfo) mi;
					
					String attribName = type.DeclaringType.FullName + "." + fi.Name;

					String attribValue = ConfigurationSettings.AppSettings[attribName];
					if ( attribValue != null )
					{
						// Covers all basic types. Not nullable types, not generics, and objects that are subclasses of String, maybe more. In that case, another ChangeType is required
						fi.SetValue(null, Convert.ChangeType(attribValue, fi.FieldType, CultureInfo.InvariantCulture) );
					}
				}
			}
		}

		public Object GetSetting(String name)
		{
			Type type = this.GetType();

			FieldInfo fi = type.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

			if ( fi != null )
			{
				return fi.GetValue(null);
			}
			else
			{
				throw new Exception("Static variable '" + name + "' has not been defined in class '" + type.Name + "'.");
			}
		}
	}
}

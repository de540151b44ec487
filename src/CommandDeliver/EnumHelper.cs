/*
 * Two reflection helpers for enums. One returns the DescriptionAttribute text of a value and falls
 * back to ToString. The other turns a name into a value, matching the exact name first and then
 * ignoring case; on any exception it logs the error and returns false.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace CommandDeliver
{
	public class EnumHelper
	{
        /// <summary>
        /// 获取Enum 描叙文本
        /// </summary>
        /// <param name="e">the enum</param>
        /// <returns>description of enum</returns>
		public static string GetEnumDescription(object e)
		{
			// The matching field is the one whose name equals ToString(). A value with no single
			// named member matches no field and falls through to ToString.
			FieldInfo[] fieldInfos = e.GetType().GetFields();
			foreach (FieldInfo fieldInfo in fieldInfos)
			{
				if (fieldInfo.Name == e.ToString())
				{
					object[] des = fieldInfo.GetCustomAttributes(true);
					foreach (object de in des)
					{
						DescriptionAttribute description = de as DescriptionAttribute;
						if (description != null)
						{
							return description.Description;
						}
					}
				}
			}
			return e.ToString();
		}


        /// <summary>
        /// 判断Enum中是否存在此值，
        /// </summary>
        /// <typeparam name="T">Enum的公共类型/基类</typeparam>
        /// <param name="strType">要判断的类型名</param>
        /// <param name="result">默认为default(T), 存在则赋值为此Enum的类型</param>
        /// <returns>ture or false</returns>
		public static bool EnumTryParse<T>(string strType, out T result)
		{
			result = default(T);

			try
			{
				// IsDefined compares strings case-sensitively, so "telnet" for TELNET is found
				// only by the loop below. A null name or a T that is not an enum throws, which the
				// catch turns into false.
				if (Enum.IsDefined(typeof(T), strType))
				{
					result = (T)Enum.Parse(typeof(T), strType, true);
					return true;
				}
				else
				{// 类型名全小写判断兼容
					string[] str = Enum.GetNames(typeof(T));
					foreach (string s in str)
					{
						if (s.Equals(strType, StringComparison.OrdinalIgnoreCase))
						{
							result = (T)Enum.Parse(typeof(T), s);
							return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				PrintLog.Log("Exception = {0}", ex.Message);
			}
			return false;
		}
	}
}

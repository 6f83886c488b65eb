/*
 * Converts between enum members and their label strings for XML attribute names and values, using
 * static tables built once per enum type. TryGetValue reports an unknown label by returning false,
 * while GetEnumValue and GetLabelValue throw AdaptorConversionException instead.
 */
using Ixvera.Proglibs.Dus;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvera.ctlrsvc.Persist.Core
{
	internal class PropertyEnumAdaptor<TEnum> where TEnum : struct
	{
		/// <summary>
		/// Keyed by the member's integer value as text, so BoolPersist.@false is stored under "1".
		/// </summary>
		protected static readonly IDictionary<string, Tuple<TEnum, string>> mEnumIntValueAsKey =
			Enum.GetValues(typeof(TEnum)).Cast<TEnum>().ToDictionary(t => Convert.ToInt32(t).ToString(), t => Tuple.Create(t, t.ToString()));

		private static readonly IDictionary<string, Tuple<TEnum, string>> mEnumLabelValueAsKey =
			Enum.GetValues(typeof(TEnum)).Cast<TEnum>().ToDictionary(t => t.ToString(), t => Tuple.Create(t, Convert.ToInt32(t).ToString()));

		private static readonly IDictionary<TEnum, string> mEnumValueAsKey =
			Enum.GetValues(typeof(TEnum)).Cast<TEnum>().ToDictionary(t => t, t => t.ToString());

		/// <summary>
		/// Falls back to default(TEnum) only when the enum has no members.
		/// </summary>
		private static readonly TEnum mDefault = mEnumValueAsKey.Count <= 0 ? default(TEnum) : mEnumValueAsKey.First().Key;

		/// <summary>
		/// For BoolPersist this gives "EnumAdaptor&lt;BoolPersist&gt;", which is then used as the
		/// exception Source.
		/// </summary>
		private static readonly string EnumIdentifier = "EnumAdaptor<" + mDefault.GetType().Name + ">";

		public PropertyEnumAdaptor()
		{
			var defaultValue = mDefault;
			if (!defaultValue.GetType().IsEnum)
			{
				throw new AdaptorConversionException(true, EnumIdentifier, "invalid type entered: " + defaultValue.GetType().FullName);
			}
		}

		public bool TryGetValue(string enumString, out TEnum val)
		{
			Tuple<TEnum, string> stringValue;
			var keyExists = mEnumLabelValueAsKey.TryGetValue(enumString, out stringValue);
			// On a miss, val still gets mDefault, so callers must check the return value.
			val = keyExists ? stringValue.Item1 : mDefault;
			return keyExists;
		}

		public string GetLabelValue(TEnum val)
		{
			string ret;
			if (!mEnumValueAsKey.TryGetValue(val, out ret))
			{
				throw new AdaptorConversionException(EnumIdentifier, val.ToString());
			}
			return ret;
		}

		public TEnum GetEnumValue(string val)
		{
			Tuple<TEnum, string> enumValue;
			if (!mEnumLabelValueAsKey.TryGetValue(val, out enumValue))
			{
				throw new AdaptorConversionException(EnumIdentifier, val);
			}
			return enumValue.Item1;
		}
	}

	internal class AdaptorConversionException : Exception
	{
		/// <summary>
		/// A null or empty value is reported as "NULL" in the message.
		/// </summary>
		public AdaptorConversionException(string type, string value) :
			base($"Type: {type}, Invalid value :{(string.IsNullOrEmpty(value) ? "NULL" : value)} detected")
		{
			SetSource(type);
		}

		public AdaptorConversionException(bool isMessage, string type, string message) : base(message)
		{
			SetSource(type);
		}

		private void SetSource(string type)
		{
			Source = type;
		}
	}
}

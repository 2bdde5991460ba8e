/*
 * Declares the comparison operators, test categories and error levels shared by the diagnostics.
 * It also holds two static tables that map text keys onto the integer values of the two enums.
 */
using System;
using System.Collections.Generic;
using SMPDiag;

internal enum eOperatorType
{
	eGreaterThan,
	eGreaterThanOrEqual,
	eLessThan,
	eLessThanOrEqual,
	eEqual,
	eNotEqual,
	eNone
}

namespace SMPDiag
{
	internal enum eTestCategory
	{
		ASSET,
		DS,
		INVENTORY,
		PATCH,
		SMP,
		SQL,
		TASK,
		NONE
	}
	internal enum eAutoErrorLevel
	{
		Action,
		Verify,
		Information,
		eTestException,
		eNone
	}
}

internal class cDiagnosticLookups
{
	/// <summary>
	/// Keys are matched case-sensitively by the default string comparer, so "Action" finds nothing
	/// here. The last two keys keep the enum member spelling rather than lowercase.
	/// </summary>
	internal static Dictionary<string, int> errorLevelToInt = new Dictionary<string, int>
		{
			{"action", (int)eAutoErrorLevel.Action},
			{"verify", (int)eAutoErrorLevel.Verify},
			{"information", (int)eAutoErrorLevel.Information},
			{"eTestException", (int)eAutoErrorLevel.eTestException},
			{"eNone", (int)eAutoErrorLevel.eNone}
		};

	/// <summary>
	/// The key directory_services maps to DS, so lookups must use that spelling and not the member
	/// name.
	/// </summary>
	internal static Dictionary<string, int> categoryLevelToInt = new Dictionary<string, int>
		{
			{"asset", (int)eTestCategory.ASSET},
			{"directory_services", (int)eTestCategory.DS},
			{"inventory", (int)eTestCategory.INVENTORY},
			{"patch", (int)eTestCategory.PATCH},
			{"smp", (int)eTestCategory.SMP},
			{"sql", (int)eTestCategory.SQL},
			{"task", (int)eTestCategory.TASK},
			{"none", (int)eTestCategory.NONE}
		};
}

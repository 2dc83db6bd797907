/*
 * Builds the date and time functions used in cell formulas: each public method runs at parse time,
 * fixes the result cell's data type and display format, prepares the argument evaluators, and
 * returns a ParseResult whose lambda computes the value for a calculation context. The per-element
 * work sits in a Func over ICalculationValue[], which FunctionHelper.ArrayConvertWidhEmptyCheck or
 * ArrayConvert applies to the argument values. In Date, DateTime, EDate and EoMonth, range
 * failures from System.DateTime are caught and rethrown as argument runtime errors naming
 * args.Identifier. Private helpers hold the string parsing, weekday numbering and DATEDIF
 * arithmetic, and Age reuses the "Y" case of GetDateDif.
 */
using UtilitiesLib.Basic;

namespace DataStructure.Calculation.Function
{
    [FunctionCategory(FunctionCategory.DateTime)]
    internal class DateTimeFunctions
    {
        #region 日付・時刻の作成

        [Function(ParamCount = 3)]
        [FunctionUsage("日付", "年*, 月*, 日*", "日付*", "年,月,日で指定された日付データを返します。", true)]
        public static ParseResult Date(FunctionArgs args)
        {
            // The result is typed DateTime with the Date format, so only the day part is shown
            // even though a full DateTime value is returned.
            CellDataInfo dataInfo = FunctionHelper.CellInfo(DataType.DateTime, new CellValueFormat { DataFormat = DataFormat.Date });
            // Every argument is requested as a Number, and true allows array arguments.
            FunctionArgValues argValues = args.GetArgValues(true, CalcValueType.Number);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var func = (System.Func<ICalculationValue[], ICalculationValue>)((values) =>
                {
                    var yearValue = values[0];
                    var monthValue = values[1];
                    var dayValue = values[2];
                    try
                    {
                        // The date starts at January 1 of the year and is then shifted, so months
                        // and days outside their usual ranges roll over instead of failing. For
                        // example, year 2024, month 14, day 0 gives 2024-01-01 + 13 months =
                        // 2025-02-01, then −1 day = 2025-01-31. The int casts truncate fractions,
                        // so 2.7 counts as 2.
                        return FunctionHelper.Value(new System.DateTime((int)yearValue.Number, 1, 1).AddMonths((int)monthValue.Number - 1).AddDays((int)dayValue.Number - 1));
                    }
                    catch (System.ArgumentOutOfRangeException)
                    {
                        // Reached when the year is outside 1–9999 in the constructor, or when a
                        // shift leaves the DateTime range.
                        throw CalculationHelper.ArgumentRuntimeError("関数 " + args.Identifier + " の引数の値が範囲外です。");
                    }
                });
                return FunctionHelper.ArrayConvertWidhEmptyCheck(context, argValues, func);
            }, dataInfo, argValues.MaxLayer, args);
        }

        [Function(ParamMin = 5, ParamMax = 6)]
        [FunctionUsage("日付と時刻", "年*, 月*, 日*, 時*, 分*, [秒*]", "日時*", "年,月,日,時,分,秒で指定された日時データを返します。", true)]
        public static ParseResult DateTime(FunctionArgs args)
        {
            // Whether seconds are present is decided at parse time from the argument count. That
            // choice sets both the DateTimeSec format and whether values[5] is read.
            bool hasSec = args.ParamCount >= 6;
            var dataInfo = FunctionHelper.CellInfo(DataType.DateTime, new CellValueFormat { DataFormat = hasSec ? DataFormat.DateTimeSec : DataFormat.DateTime });
            FunctionArgValues argValues = args.GetArgValues(true, CalcValueType.Number);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var func = (System.Func<ICalculationValue[], ICalculationValue>)((values) =>
                {
                    var yearValue = values[0];
                    var monthValue = values[1];
                    var dayValue = values[2];
                    var hourValue = values[3];
                    var minValue = values[4];
                    try
                    {
                        // Hours and minutes roll over in the same way as the date parts: hour 25
                        // on 2024-01-01 gives 2024-01-02 01:00.
                        var date = new System.DateTime((int)yearValue.Number, 1, 1).AddMonths((int)monthValue.Number - 1).AddDays((int)dayValue.Number - 1).AddHours((int)hourValue.Number).AddMinutes((int)minValue.Number);
                        return FunctionHelper.Value(hasSec ? date.AddSeconds((int)values[5].Number) : date);
                    }
                    catch (System.ArgumentOutOfRangeException)
                    {
                        throw CalculationHelper.ArgumentRuntimeError("関数 " + args.Identifier + " の引数の値が範囲外です。");
                    }
                });
                return FunctionHelper.ArrayConvertWidhEmptyCheck(context, argValues, func);
            }, dataInfo, argValues.MaxLayer, args);
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("日付へ変換", "日付文字列*", "日付*", "日付文字列を日付データに変換します。", true)]
        public static ParseResult DateValue(FunctionArgs args)
        {
            CellDataInfo dataInfo = FunctionHelper.CellInfo(DataType.DateTime, new CellValueFormat { DataFormat = DataFormat.Date });
            // The argument is requested as Text, because ConvertDateTimeValue parses the string.
            FunctionArgValues argValues = args.GetArgValues(true, CalcValueType.Text);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                // Passing true makes the shared parser drop any time part.
                var func = (System.Func<ICalculationValue[], ICalculationValue>)((values) => ConvertDateTimeValue(values, true));
                return FunctionHelper.ArrayConvertWidhEmptyCheck(context, argValues, func);
            }, dataInfo, argValues.MaxLayer, args);
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("日時へ変換", "日時文字列*", "日時*", "日時文字列を日付と時刻のデータに変換します。", true)]
        public static ParseResult DateTimeValue(FunctionArgs args)
        {
            // The DateTimeSec format lets the seconds of the parsed value show.
            CellDataInfo dataInfo = FunctionHelper.CellInfo(DataType.DateTime, new CellValueFormat { DataFormat = DataFormat.DateTimeSec });
            FunctionArgValues argValues = args.GetArgValues(true, CalcValueType.Text);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var func = (System.Func<ICalculationValue[], ICalculationValue>)((values) => ConvertDateTimeValue(values, false));
                return FunctionHelper.ArrayConvertWidhEmptyCheck(context, argValues, func);
            }, dataInfo, argValues.MaxLayer, args);
        }

        /// <summary>
        /// Tries three readings in a fixed order: a plain number is rejected, a time span gives a
        /// fraction of a day, and a date string gives a DateTime. If none of them matches, a value
        /// error quoting the original text is thrown.
        /// </summary>
        private static ICalculationValue ConvertDateTimeValue(ICalculationValue[] values, bool isDateOnly)
        {
            string orgStr = values[0].Text;
            // ToHankaku and Trim affect only the parsing; both error messages quote the unchanged
            // orgStr.
            string str = orgStr.ToHankaku().Trim();
            // This check runs first, so an integer string such as "5", which TimeSpan.TryParse
            // would accept as five days, ends in the error instead of becoming a duration.
            if (double.TryParse(str, out double d))
            {
                throw CalculationHelper.RuntimeError(CalculationException.ErrorType.ErrorValue, "\"" + orgStr + "\" は" + (isDateOnly ? "日付" : "日時") + "データに変換出来ません。");
            }
            // Time strings are caught here before DateTime.TryParse sees them. So "12:30" yields
            // 12.5/24 ≈ 0.5208 days for DateTimeValue, not today's date at 12:30, while DateValue
            // returns 0.
            if (System.TimeSpan.TryParse(str, out var time))
            {
                return FunctionHelper.Value(isDateOnly ? 0.0 : time.TotalDays);
            }
            // DateTime.TryParse follows the current culture. In date-only mode, .Date cuts the
            // time to midnight.
            if (System.DateTime.TryParse(str, out var dateTime))
            {
                return FunctionHelper.Value(isDateOnly ? dateTime.Date : dateTime);
            }
            throw CalculationHelper.RuntimeError(CalculationException.ErrorType.ErrorValue, "\"" + orgStr + "\" は" + (isDateOnly ? "日付" : "日時") + "データに変換出来ません。");
        }

        #endregion

        #region 日付・時刻の値

        [Function(ParamCount = 2)]
        [FunctionUsage("日数", "終了日*, 開始日*", "数値*", "開始日から終了日までの日数を返します。", true)]
        public static ParseResult Days(FunctionArgs args)
        {
            FunctionArgValues argValues = args.GetArgValues(true, CalcValueType.Number);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var func = (System.Func<ICalculationValue[], ICalculationValue>)((values) =>
                {
                    // .Date drops the times before subtracting, so only calendar days count. End
                    // 2024-03-01 and start 2024-02-01 give 29, and swapping the two gives −29.
                    var endDate = values[0].GetDateTime().Date;
                    var startDate = values[1].GetDateTime().Date;
                    return FunctionHelper.Value((endDate - startDate).TotalDays);
                });
                return FunctionHelper.ArrayConvertWidhEmptyCheck(context, argValues, func);
            }, FunctionHelper.CellInfo(DataType.Number), argValues.MaxLayer, args);
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("年", "日付*", "数値*", "日付の年を返します。", true)]
        public static ParseResult Year(FunctionArgs args)
        {
            FunctionArgValues argValues = args.GetArgValues(true, CalcValueType.Number);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                // The date comes from GetDateTime on the argument, and its Year property is
                // returned as a plain number.
                var func = (System.Func<ICalculationValue[], ICalculationValue>)((values) => FunctionHelper.Value(values[0].GetDateTime().Year));
                return FunctionHelper.ArrayConvertWidhEmptyCheck(context, argValues, func);
            }, FunctionHelper.CellInfo(DataType.Number), argValues.MaxLayer, args);
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("月", "日付*", "数値*", "日付の月(1-12)を返します。", true)]
        public static ParseResult Month(FunctionArgs args)
        {
            FunctionArgValues argValues = args.GetArgValues(true, CalcValueType.Number);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var func = (System.Func<ICalculationValue[], ICalculationValue>)((values) => FunctionHelper.Value(values[0].GetDateTime().Month));
                return FunctionHelper.ArrayConvertWidhEmptyCheck(context, argValues, func);
            }, FunctionHelper.CellInfo(DataType.Number), argValues.MaxLayer, args);
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("日", "日付*", "数値*", "日付の日(1-31)を返します。", true)]
        public static ParseResult Day(FunctionArgs args)
        {
            FunctionArgValues argValues = args.GetArgValues(true, CalcValueType.Number);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var func = (System.Func<ICalculationValue[], ICalculationValue>)((values) => FunctionHelper.Value(values[0].GetDateTime().Day));
                return FunctionHelper.ArrayConvertWidhEmptyCheck(context, argValues, func);
            }, FunctionHelper.CellInfo(DataType.Number), argValues.MaxLayer, args);
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("時", "日時*", "数値*", "日時の時間(0-23)を返します。", true)]
        public static ParseResult Hour(FunctionArgs args)
        {
            FunctionArgValues argValues = args.GetArgValues(true, CalcValueType.Number);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                // Hour reads the time part of the same DateTime, so a date-only value gives 0.
                var func = (System.Func<ICalculationValue[], ICalculationValue>)((values) => FunctionHelper.Value(values[0].GetDateTime().Hour));
                return FunctionHelper.ArrayConvertWidhEmptyCheck(context, argValues, func);
            }, FunctionHelper.CellInfo(DataType.Number), argValues.MaxLayer, args);
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("分", "日時*", "数値*", "日時の分(0-59)を返します。", true)]
        public static ParseResult Minute(FunctionArgs args)
        {
            FunctionArgValues argValues = args.GetArgValues(true, CalcValueType.Number);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var func = (System.Func<ICalculationValue[], ICalculationValue>)((values) => FunctionHelper.Value(values[0].GetDateTime().Minute));
                return FunctionHelper.ArrayConvertWidhEmptyCheck(context, argValues, func);
            }, FunctionHelper.CellInfo(DataType.Number), argValues.MaxLayer, args);
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("秒", "日時*", "数値*", "日時の秒(0-59)を返します。", true)]
        public static ParseResult Second(FunctionArgs args)
        {
            FunctionArgValues argValues = args.GetArgValues(true, CalcValueType.Number);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var func = (System.Func<ICalculationValue[], ICalculationValue>)((values) => FunctionHelper.Value(values[0].GetDateTime().Second));
                return FunctionHelper.ArrayConvertWidhEmptyCheck(context, argValues, func);
            }, FunctionHelper.CellInfo(DataType.Number), argValues.MaxLayer, args);
        }

        [Function(ParamMin = 1, ParamMax = 2)]
        [FunctionUsage("曜日", "日付*, [種類*]", "数値*", "日付に対応する曜日を数値で返します。1(日曜) ～ 7(土曜) です。種類を指定すると値を変更出来ます。\n1 → 1 (日曜) ～ 7 (土曜)\n2 → 1 (月曜) ～ 7 (日曜)\n3 → 0 (月曜) ～ 6 (日曜)\n11 → 1 (月曜) ～ 7 (日曜)\n12 → 1 (火曜) ～ 7 (月曜)\n13 → 1 (水曜) ～ 7 (火曜)\n14 → 1 (木曜) ～ 7 (水曜)\n15 → 1 (金曜) ～ 7 (木曜)\n16 → 1 (土曜) ～ 7 (金曜)\n17 → 1 (日曜) ～ 7 (土曜)", true)]
        public static ParseResult WeekDay(FunctionArgs args)
        {
            FunctionArgValues argValues = args.GetArgValues(true, CalcValueType.Number);
            // The optional kind is detected from the argument count at parse time.
            bool hasKind = args.ParamCount >= 2;
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var func = (System.Func<ICalculationValue[], ICalculationValue>)((values) =>
                {
                    var date = values[0].GetDateTime();
                    // Without a kind argument, numbering 1 (Sunday = 1) is used. A fractional kind
                    // is truncated before matching.
                    var kind = hasKind ? (int)values[1].Number : 1;
                    // DayOfWeek converts to 0 for Sunday through 6 for Saturday, which is the
                    // input GetWeekDayNum expects.
                    var val = GetWeekDayNum((int)date.DayOfWeek, kind);
                    // A negative result is the marker for an unknown kind, and it becomes an
                    // argument error that shows the kind.
                    if (val < 0) throw CalculationHelper.ArgumentRuntimeError(string.Format("関数 {0} の種類(={1})が不正です。", args.Identifier, kind));
                    return FunctionHelper.Value(val);
                });
                // Unlike most functions here, this uses ArrayConvert with
                // FunctionHelper.Is1stArgEmpty as the emptiness test.
                return FunctionHelper.ArrayConvert(context, argValues, func, FunctionHelper.Is1stArgEmpty);
            }, FunctionHelper.CellInfo(DataType.Number), argValues.MaxLayer, args);
        }

        /// <summary>
        /// Maps a 0 (Sunday) to 6 (Saturday) day index to the numbering selected by kind, and
        /// returns −1 for any kind not listed.
        /// </summary>
        private static int GetWeekDayNum(int dayOfWeek, int kind)
        {
            switch (kind)
            {
                case 1:
                    // Sunday 0 becomes 1 and Saturday 6 becomes 7.
                    return dayOfWeek + 1;
                case 2:
                    // Adding 6 before the modulo starts the week on Monday: Monday 1 gives 7 % 7 +
                    // 1 = 1, and Sunday 0 gives 6 + 1 = 7.
                    return (dayOfWeek + 6) % 7 + 1;
                case 3:
                    // The same rotation without the +1, so Monday is 0 and Sunday is 6.
                    return (dayOfWeek + 6) % 7;
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                case 16:
                case 17:
                    // 17 − kind rotates the start day. Kind 11 with Monday gives (1 + 6) % 7 + 1 =
                    // 1, kind 12 with Tuesday gives (2 + 5) % 7 + 1 = 1, and kind 17 with Sunday
                    // gives 0 % 7 + 1 = 1, matching kind 1.
                    return (dayOfWeek + 17 - kind) % 7 + 1;
            }
            return -1;
        }

        #endregion

        #region 現時刻・本日

        [Function(ParamCount = 0)]
        [FunctionUsage("現時刻", "", "日時", "現時刻の日時データを返します。", true)]
        public static ParseResult Now(FunctionArgs args)
        {
            CellDataInfo dataInfo = FunctionHelper.CellInfo(DataType.DateTime, new CellValueFormat { DataFormat = DataFormat.DateTimeSec });
            ExpressionInfo exprInfo = args.ExpressionInfo;
            CalculationStatusManager calculationStatusManager = exprInfo.CalculationStatusManager;
            // The expression is marked as Now on the ExpressionInfo while parsing, before the
            // ParseResult is built.
            exprInfo.SetKind(ExpressionKind.Now);
            // The time is fetched from calculationStatusManager for each context when evaluated,
            // not captured at parse. The layer is 0 because there are no arguments.
            return FunctionHelper.GetParseResultForFunction(context => CalculationValue.Get(calculationStatusManager.GetNow(context)), dataInfo, 0, args, true);
        }

        [Function(ParamCount = 0)]
        [FunctionUsage("今日の日付", "", "日付", "今日の日付の日時データを返します。", true)]
        public static ParseResult Today(FunctionArgs args)
        {
            CellDataInfo dataInfo = FunctionHelper.CellInfo(DataType.DateTime, new CellValueFormat { DataFormat = DataFormat.Date });
            ExpressionInfo exprInfo = args.ExpressionInfo;
            CalculationStatusManager calculationStatusManager = exprInfo.CalculationStatusManager;
            // Today marks its expression in the same way as Now, but with the Today kind.
            exprInfo.SetKind(ExpressionKind.Today);
            return FunctionHelper.GetParseResultForFunction(context => CalculationValue.Get(calculationStatusManager.GetToday(context)), dataInfo, 0, args, true);
        }

        #endregion

        #region 日付・時刻の操作

        [Function(ParamCount = 2)]
        [FunctionUsage("指定月数後の日付", "基準日*, 月数*", "日付*", "基準日に月数を加えた日付を返します。月数が負の値だと基準日より前になります。日にちが月の日数を超える場合は月末の日付になります。", true)]
        public static ParseResult EDate(FunctionArgs args)
        {
            CellDataInfo dataInfo = FunctionHelper.CellInfo(DataType.DateTime, new CellValueFormat { DataFormat = DataFormat.Date });
            FunctionArgValues argValues = args.GetArgValues(true, CalcValueType.Number);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var func = (System.Func<ICalculationValue[], ICalculationValue>)((values) =>
                {
                    // The base date drops its time, so the result is always at midnight.
                    var date = values[0].GetDateTime().Date;
                    int val = (int)values[1].Number;
                    try
                    {
                        // AddMonths clamps the day to the target month's length: 2024-01-31 plus 1
                        // month gives 2024-02-29. A negative count moves backwards.
                        return FunctionHelper.Value(date.AddMonths(val));
                    }
                    catch (System.ArgumentOutOfRangeException)
                    {
                        throw CalculationHelper.ArgumentRuntimeError("関数 " + args.Identifier + " の引数の値が範囲外です。");
                    }
                });
                return FunctionHelper.ArrayConvertWidhEmptyCheck(context, argValues, func);
            }, dataInfo, argValues.MaxLayer, args);
        }

        [Function(ParamCount = 2)]
        [FunctionUsage("指定月数後の月末日", "基準日*, 月数*", "日付*", "基準日に月数を加えた日の月末日を返します。月数が負の値だと基準日より前になります。", true)]
        public static ParseResult EoMonth(FunctionArgs args)
        {
            CellDataInfo dataInfo = FunctionHelper.CellInfo(DataType.DateTime, new CellValueFormat { DataFormat = DataFormat.Date });
            FunctionArgValues argValues = args.GetArgValues(true, CalcValueType.Number);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var func = (System.Func<ICalculationValue[], ICalculationValue>)((values) =>
                {
                    var date = values[0].GetDateTime().Date;
                    var val = (int)values[1].Number;
                    try
                    {
                        // The result is one month past the target, reduced to the first of that
                        // month, minus a day. For 2024-01-15 and 1, AddMonths(2) gives 2024-03-15,
                        // then 2024-03-01, then 2024-02-29.
                        var resDate = date.AddMonths(val + 1);
                        return FunctionHelper.Value(new System.DateTime(resDate.Year, resDate.Month, 1).AddDays(-1));
                    }
                    catch (System.ArgumentOutOfRangeException)
                    {
                        throw CalculationHelper.ArgumentRuntimeError("関数 " + args.Identifier + " の引数の値が範囲外です。");
                    }
                });
                return FunctionHelper.ArrayConvertWidhEmptyCheck(context, argValues, func);
            }, dataInfo, argValues.MaxLayer, args);
        }

        [Function(ParamCount = 3)]
        [FunctionUsage("日付の期間", "開始日*, 終了日*, 単位*", "数値*", "2つの日付の期間を返します。単位で期間の種類を指定します。\n\"Y\" → 年数\n\"M\" → 月数\n\"D\" → 日数\n\"MD\" → 年数と月数を無視した日数\n\"YM\" → 年数と日数を無視した月数\n\"YD\" → 年数を無視した日数", true)]
        public static ParseResult DateDif(FunctionArgs args)
        {
            // Each argument gets its own requested type: two numeric dates, then a text unit.
            FunctionArgValues argValues = args.GetArgValues(0, true, CalcValueType.Number, CalcValueType.Number, CalcValueType.Text);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var func = (System.Func<ICalculationValue[], ICalculationValue>)((values) =>
                {
                    var startDateValue = values[0];
                    var endDateValue = values[1];
                    var startDate = startDateValue.GetDateTime().Date;
                    var endDate = endDateValue.GetDateTime().Date;
                    // Reversed dates are rejected before the unit is read, so GetDateDif always
                    // receives start ≤ end from here.
                    if (startDate > endDate)
                    {
                        throw CalculationHelper.ArgumentRuntimeError("関数 " + args.Identifier + " で終了日に開始日より前の日付が指定されています。");
                    }
                    var unitValue = values[2];
                    string orgUnit = unitValue.Text;
                    // The unit is converted to half-width and upper case, so "ym" matches "YM".
                    // The error message still shows orgUnit.
                    string unit = orgUnit.ToHankaku().ToUpper();
                    int val = GetDateDif(startDate, endDate, unit);
                    // int.MinValue is the marker GetDateDif returns for an unknown unit.
                    if (val == int.MinValue)
                    {
                        throw CalculationHelper.ArgumentRuntimeError("関数 " + args.Identifier + " の単位(=" + orgUnit + ")が不正です。");
                    }
                    return FunctionHelper.Value(val);
                });
                // Is1st2ndArgEmpty gives the emptiness test for the two dates, and it is passed to
                // ArrayConvert.
                return FunctionHelper.ArrayConvert(context, argValues, func, FunctionHelper.Is1st2ndArgEmpty);
            }, FunctionHelper.CellInfo(DataType.Number), argValues.MaxLayer, args);
        }

        /// <summary>
        /// Callers ensure startDate ≤ endDate, and both dates are at midnight. Each unit returns an
        /// int; any other unit string returns int.MinValue.
        /// </summary>
        private static int GetDateDif(System.DateTime startDate, System.DateTime endDate, string unit)
        {
            switch (unit)
            {
                case "Y":
                    {
                        // Year.MMDD values make a year count only once the month and day catch up.
                        // From 2020-03-15 to 2024-03-14, 2024.0314 − 2020.0315 ≈ 3.9999, which
                        // truncates to 3.
                        return (int)(GetYearValue(endDate) - GetYearValue(startDate));
                    }
                case "M":
                    {
                        // Months are counted the same way, using year×12 + month + day/100. From
                        // 2024-01-31 to 2024-02-29, 24290.29 − 24289.31 = 0.98, which truncates to
                        // 0.
                        return (int)(GetMonthValue(endDate) - GetMonthValue(startDate));
                    }
                case "D":
                    {
                        // Both dates are midnights, so TotalDays is already a whole number.
                        return (int)(endDate - startDate).TotalDays;
                    }
                case "MD":
                    {
                        // When the end day is smaller than the start day, the length of the month
                        // before endDate's month is added. From 2024-01-20 to 2024-03-05, 5 − 20 =
                        // −15, and February has 29 days, giving 14.
                        var tempDay = endDate.Day - startDate.Day;
                        if (tempDay >= 0) return tempDay;
                        // The first of endDate's month minus one day is the last day of the
                        // previous month, and its Day is that month's length.
                        var tempDate = new System.DateTime(endDate.Year, endDate.Month, 1).AddDays(-1);
                        return tempDate.Day + tempDay;
                    }
                case "YM":
                    {
                        // Month.day values ignore the year, and 12 is added to a negative
                        // difference. From 2023-11-20 to 2024-02-10, 2.10 − 11.20 = −9.10, +12 =
                        // 2.90, giving 2.
                        var tempMonth = GetNonYearMonthValue(endDate) - GetNonYearMonthValue(startDate);
                        return tempMonth >= 0 ? (int)tempMonth : (int)(tempMonth + 12);
                    }
                case "YD":
                    {
                        // The end's month and day are placed in the start year, and moved to the
                        // next year if that falls before the start. From 2023-11-20 to 2024-02-10,
                        // 2023-02-10 is earlier, so 2024-02-10 is used, giving 82 days.
                        var tempDate = GetAdjustDate(startDate.Year, endDate.Month, endDate.Day);
                        if (tempDate < startDate)
                        {
                            tempDate = GetAdjustDate(startDate.Year + 1, endDate.Month, endDate.Day);
                        }
                        return (int)(tempDate - startDate).TotalDays;
                    }
            }
            return int.MinValue;
        }

        /// <summary>
        /// When the day does not exist in that month, the first of the next month is returned
        /// instead: (2023, 2, 29) gives 2023-03-01.
        /// </summary>
        private static System.DateTime GetAdjustDate(int year, int month, int day)
        {
            try
            {
                return new System.DateTime(year, month, day);
            }
            catch (System.ArgumentOutOfRangeException)
            {
                return new System.DateTime(year, month + 1, 1);
            }
        }

        private static double GetYearValue(System.DateTime date)
        {
            // Month and day fill the two and four decimal places, so 2024-03-15 becomes 2024.0315,
            // and the values compare in date order.
            return date.Year + (double)date.Month / 100 + (double)date.Day / 10000;
        }

        private static double GetMonthValue(System.DateTime date)
        {
            // 2024-01-31 becomes 24289.31. The whole part counts months and the day fills two
            // decimal places.
            return (date.Year * 12 + date.Month) + (double)date.Day / 100;
        }

        private static double GetNonYearMonthValue(System.DateTime date)
        {
            // Only month and day are kept, so 11-20 becomes 11.20 whatever the year.
            return date.Month + (double)date.Day / 100;
        }

        [Function(ParamCount = 1)]
        [FunctionUsage("年齢", "日付*", "数値*", "日付に対する現在の年齢を返します。DATEDIF([日付], TODAY(), \"Y\") と結果は同じです。", true)]
        public static ParseResult Age(FunctionArgs args)
        {
            ExpressionInfo exprInfo = args.ExpressionInfo;
            CalculationStatusManager calculationStatusManager = exprInfo.CalculationStatusManager;
            // Age depends on today's date, so it marks the expression as Today just as the Today
            // function does.
            exprInfo.SetKind(ExpressionKind.Today);
            FunctionArgValues argValues = args.GetArgValues(true, CalcValueType.Number);
            return FunctionHelper.GetParseResultForFunction(context =>
            {
                var func = (System.Func<ICalculationValue[], ICalculationValue>)((values) =>
                {
                    var date = values[0].GetDateTime().Date;
                    // Today is read for each evaluation context, so a stored age follows the
                    // status manager's current date.
                    var today = calculationStatusManager.GetToday(context);
                    if (date > today)
                    {
                        throw CalculationHelper.ArgumentRuntimeError("関数 " + args.Identifier + " で本日より後の日付が指定されています。");
                    }
                    // Age is the "Y" count from the date to today, which is why a future date is
                    // rejected first.
                    int val = GetDateDif(date, today, "Y");
                    return FunctionHelper.Value(val);
                });
                return FunctionHelper.ArrayConvertWidhEmptyCheck(context, argValues, func);
            }, FunctionHelper.CellInfo(DataType.Number), argValues.MaxLayer, args, true);
        }

        #endregion
    }
}

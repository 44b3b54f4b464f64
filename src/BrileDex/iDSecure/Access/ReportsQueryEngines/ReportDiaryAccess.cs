/*
 * Collects, for one user or group and one area, per-weekday time-of-day ranges from the schedules
 * of matching access rules, and renders them as report text. CalculateAllowedSchedule picks the
 * rules. AddAllowedSchedule splits each schedule into seven day pairs, and AddDayRange hands each
 * pair to that day's DayTimeRangeList, which merges it or appends it. The weekday properties
 * render through DayTimeRangeList.ToString and TimeRange.ConvertTime, and ConvertToDataRow copies
 * chosen properties into a DataTable row. Times are seconds from midnight.
 */
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    /// <summary>
    /// StartTime and EndTime are seconds from midnight, as the divisions by 3600 and 60 in
    /// ConvertTime show.
    /// </summary>
    public class TimeRange
    {
        public TimeRange(int startTime, int endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        public int StartTime { get; set; }
        public int EndTime { get; set; }

        public override string ToString()
        {
            return string.Format("{0}-{1}", ConvertTime(StartTime), ConvertTime(EndTime));
        }

        /// <summary>
        /// Adding 100 and dropping the first digit zero-pads to two digits, and leftover seconds
        /// are cut off. 30600 gives hour 108 and minute 130, so "08:30"; 86399 gives "23:59".
        /// </summary>
        internal static string ConvertTime(int startTime)
        {
            int hour = (100 + (startTime / 3600));
            int minute = (100 + ((startTime % 3600) / 60));
            return string.Format("{0}:{1}", hour.ToString().Substring(1), minute.ToString().Substring(1));
        }
    }

    /// <summary>
    /// Ranges for one weekday; the first element is the one later ranges merge into.
    /// </summary>
    public class DayTimeRangeList : List<TimeRange>
    {
        /// <summary>
        /// Throws when end precedes start, and silently ignores ranges that start below 0 or end at
        /// 86400 or later. A new range is compared only with the first element. If it lies wholly
        /// before or after that element, it is appended unsorted. Otherwise, even when it only
        /// touches an edge, it widens the first element, and a range inside it changes nothing.
        /// With 08:00-12:00 stored, 10:00-14:00 makes it 08:00-14:00, and 15:00-16:00 is then
        /// appended.
        /// </summary>
        internal void AddTimeRange(int startTime, int endTime)
        {
            if (endTime < startTime)
                throw new Exception("Start time value should be less than end time value.");
            if (startTime > -1 && endTime < 86400)
            {
                if (Count == 0)
                {
                    Add(new TimeRange(startTime, endTime));
                    return;
                }

                int insertedStartTime = this[0].StartTime;
                int insertedEndTime = this[0].EndTime;

                if (startTime < insertedStartTime && endTime < insertedStartTime)
                {
                    Add(new TimeRange(startTime, endTime));
                    return;
                }

                if (startTime > insertedEndTime && endTime > insertedEndTime)
                {
                    Add(new TimeRange(startTime, endTime));
                    return;
                }

                if (startTime < insertedStartTime)
                {
                    this[0].StartTime = startTime;
                }

                if (endTime > insertedEndTime)
                {
                    this[0].EndTime = endTime;
                }
            }
        }

        /// <summary>
        /// Joins ranges with "; " and trims the last separator, e.g. "08:00-12:00; 14:00-18:00". An
        /// empty list, or one whose ranges are all 0-0, returns the translated NoAccess text. That
        /// test must stay before the Substring, which would fail on an empty string.
        /// </summary>
        public override string ToString()
        {
            string output = string.Empty;
            foreach (var item in this)
            {
                output += item.ToString() + "; ";
            }

            if (this.Count == 0 || (this.All(t => t.StartTime == 0) && this.All(t => t.EndTime == 0)))
                return Localization.Translate("NoAccess");

            return output.Substring(0, output.Length - 2);
        }
    }

    public class ReportDailyAreaAccess
    {
        /// <summary>
        /// The parameterless constructor fills it with all seven weekdays. IgnoreDataMember keeps
        /// this and the other marked members out of data-contract serialization.
        /// </summary>
        [IgnoreDataMember] private IDictionary<DayOfWeek, DayTimeRangeList> dailyRangeStorage;
        [IgnoreDataMember] public Users user;
        [IgnoreDataMember] public Groups group;
        [IgnoreDataMember] public Areas area;
        private int id;
        [IgnoreDataMember] public long user_id;
        [IgnoreDataMember] public string user_name;
        [IgnoreDataMember] public long area_id;

        /// <summary>
        /// Creating all seven keys up front lets the weekday getters index the dictionary directly.
        /// </summary>
        public ReportDailyAreaAccess()
        {
            dailyRangeStorage = new Dictionary<DayOfWeek, DayTimeRangeList>();
            dailyRangeStorage.Add(DayOfWeek.Monday, new DayTimeRangeList());
            dailyRangeStorage.Add(DayOfWeek.Tuesday, new DayTimeRangeList());
            dailyRangeStorage.Add(DayOfWeek.Wednesday, new DayTimeRangeList());
            dailyRangeStorage.Add(DayOfWeek.Thursday, new DayTimeRangeList());
            dailyRangeStorage.Add(DayOfWeek.Friday, new DayTimeRangeList());
            dailyRangeStorage.Add(DayOfWeek.Saturday, new DayTimeRangeList());
            dailyRangeStorage.Add(DayOfWeek.Sunday, new DayTimeRangeList());
        }

        /// <summary>
        /// Needs a user or a group. A user takes precedence and sets isUser even when a group is
        /// also given, and with neither a bare Exception is thrown. area may be null here, but
        /// CalculateAllowedSchedule reads area.id.
        /// </summary>
        public ReportDailyAreaAccess(int id, Groups group, Users user, Areas area) : this()
        {
            this.id = id;
            this.group = group;
            this.user = user;
            this.area = area;
            if (user != null)
            {
                this.isUser = true;
                return;
            }

            if (group != null)
            {
                this.isUser = false;
                return;
            }

            throw new Exception();
        }

        [IgnoreDataMember]
        public bool isUser { get; set; }

        /// <summary>
        /// Returns -1, not null, when no area is set; groupId does the same for the group.
        /// </summary>
        [IgnoreDataMember]
        public long? areaId
        {
            get
            {
                if (area != null)
                {
                    return area.id;
                }

                return -1;
            }
        }

        [IgnoreDataMember]
        public long? groupId
        {
            get
            {
                if (group != null)
                {
                    return group.id;
                }

                return -1;
            }
        }

        /// <summary>
        /// Always derived from area, and the empty setter discards any assigned value; name and the
        /// weekday properties behave the same way.
        /// </summary>
        public string area_name
        {
            get
            {
                if (area != null)
                {
                    return area.name;
                }

                return null;
            }

            set
            {
            }
        }

        /// <summary>
        /// isUser picks the source: the user's name for a user row, otherwise the group's, and null
        /// when that object is missing.
        /// </summary>
        public string name
        {
            get
            {
                if (isUser)
                {
                    if (user != null)
                    {
                        return user.name;
                    }

                    return null;
                }

                if (group != null)
                {
                    return group.name;
                }

                return null;
            }

            set
            {
            }
        }

        /// <summary>
        /// Keeps only rules whose areas list contains this area's id. A group row takes rules that
        /// list the group. A user row takes rules that list any of the user's groups, plus rules
        /// that list the user directly. Every schedule of every kept rule is merged into the
        /// weekday lists, adding to any ranges already stored.
        /// </summary>
        internal void CalculateAllowedSchedule(List<AccessRules> allAccessRulesSelectedAreas, List<Areas> requestedAreas)
        {
            long areaId = Convert.ToInt64(area.id);

            var accessRuleListWithConfiguredAreas = allAccessRulesSelectedAreas
                .Where(accessRule => accessRule.areas != null)
                .ToList();

            IList<AccessRules> responsibleRulesForAccessControl = accessRuleListWithConfiguredAreas
                .Where(accessRule => accessRule.areas.Contains(areaId))
                .ToList();

            List<AccessRules> groupAccessRules = new List<AccessRules>();

            // Processing group schedules and their restrictions.
            if (!isUser)
            {
                // Getting responsible rules with the group.
                IEnumerable<AccessRules> startAccessRuleGroupList =
                    responsibleRulesForAccessControl.Where(a => a.groups.Contains(Convert.ToInt64(group.id)));
                groupAccessRules.AddRange(startAccessRuleGroupList);
            }
            else
            {
                // Processing user schedules and their restrictions.
                long userId = Convert.ToInt64(user.id);

                // A user with a null or empty groups list gets only rules that name the user
                // directly.
                if (user.groups != null && user.groups.Count() > 0)
                {
                    foreach (var groupId in user.groups)
                    {
                        var currentAccessRuleGroupList =
                            responsibleRulesForAccessControl.Where(a => a.groups.Contains(groupId));
                        if (currentAccessRuleGroupList.Count() > 0)
                            groupAccessRules.AddRange(currentAccessRuleGroupList);
                    }
                }

                // Getting responsible rules with user.
                IEnumerable<AccessRules> startAccessRuleUserList =
                    responsibleRulesForAccessControl.Where(a => a.users.Contains(userId));
                groupAccessRules.AddRange(startAccessRuleUserList);
            }

            // A rule reached through several groups, or through a group and the user, would
            // otherwise have its schedules applied again; Distinct uses AccessRules' equality.
            groupAccessRules = groupAccessRules.Distinct().ToList();

            foreach (var rule in groupAccessRules)
            {
                foreach (var sch in rule.schedulesList)
                {
                    AddAllowedSchedule(sch);
                }
            }
        }

        /// <summary>
        /// Rebuilt from the stored ranges on every read.
        /// </summary>
        public string monday
        {
            get { return dailyRangeStorage[DayOfWeek.Monday].ToString(); }

            set
            {
            }
        }

        public string tuesday
        {
            get { return dailyRangeStorage[DayOfWeek.Tuesday].ToString(); }

            set
            {
            }
        }

        public string wednesday
        {
            get { return dailyRangeStorage[DayOfWeek.Wednesday].ToString(); }

            set
            {
            }
        }

        public string thursday
        {
            get { return dailyRangeStorage[DayOfWeek.Thursday].ToString(); }

            set
            {
            }
        }

        public string friday
        {
            get { return dailyRangeStorage[DayOfWeek.Friday].ToString(); }

            set
            {
            }
        }

        public string saturday
        {
            get { return dailyRangeStorage[DayOfWeek.Saturday].ToString(); }

            set
            {
            }
        }

        public string sunday
        {
            get { return dailyRangeStorage[DayOfWeek.Sunday].ToString(); }

            set
            {
            }
        }

        /// <summary>
        /// Each day pair goes through AddTimeRange, starting with Sunday. An out-of-range pair is
        /// skipped for that day alone, but an inverted pair throws and leaves the later days
        /// unprocessed.
        /// </summary>
        internal void AddAllowedSchedule(Scheduls sch)
        {
            AddDayRange(sch.sundayStart, sch.sundayEnd, DayOfWeek.Sunday);
            AddDayRange(sch.mondayStart, sch.mondayEnd, DayOfWeek.Monday);
            AddDayRange(sch.tuesdayStart, sch.tuesdayEnd, DayOfWeek.Tuesday);
            AddDayRange(sch.wednesdayStart, sch.wednesdayEnd, DayOfWeek.Wednesday);
            AddDayRange(sch.thursdayStart, sch.thursdayEnd, DayOfWeek.Thursday);
            AddDayRange(sch.fridayStart, sch.fridayEnd, DayOfWeek.Friday);
            AddDayRange(sch.saturdayStart, sch.saturdayEnd, DayOfWeek.Saturday);
        }

        /// <summary>
        /// The guard creates a day's list on first use; after the parameterless constructor, all
        /// seven lists already exist.
        /// </summary>
        private void AddDayRange(int dayStart, int dayEnd, DayOfWeek dayOfTheWeek)
        {
            if (dailyRangeStorage.ContainsKey(dayOfTheWeek) == false)
            {
                dailyRangeStorage.Add(dayOfTheWeek, new DayTimeRangeList());
            }

            dailyRangeStorage[dayOfTheWeek].AddTimeRange(dayStart, dayEnd);
        }

        /// <summary>
        /// Column i is filled from the property named by cols[i], so cols must follow the table's
        /// column order, and unrecognised names leave that column at its default. NewRow does not
        /// attach the row, so it still has to be added to tb.Rows.
        /// </summary>
        public System.Data.DataRow ConvertToDataRow(System.Data.DataTable tb, string[] cols)
        {
            var row = tb.NewRow();
            for (var i = 0; i < cols.Length; i++)
            {
                if (cols[i] == "name")
                {
                    row[i] = name;
                }
                else if (cols[i] == "area_name")
                {
                    row[i] = area_name;
                }
                else if (cols[i] == "monday")
                {
                    row[i] = monday;
                }
                else if (cols[i] == "tuesday")
                {
                    row[i] = tuesday;
                }
                else if (cols[i] == "wednesday")
                {
                    row[i] = wednesday;
                }
                else if (cols[i] == "thursday")
                {
                    row[i] = thursday;
                }
                else if (cols[i] == "friday")
                {
                    row[i] = friday;
                }
                else if (cols[i] == "saturday")
                {
                    row[i] = saturday;
                }
                else if (cols[i] == "sunday")
                {
                    row[i] = sunday;
                }
            }

            return row;
        }
    }
}

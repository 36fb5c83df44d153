using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.IO;

namespace Dalnovik.Scheduling
{
    /// <summary>
    /// A Weekly scheduling object 
    /// </summary>
    public class WeeklyRecurrence
    {
        /// <summary>
        /// Each entry is a week-relative offset whose Days part is the DayOfWeek value (Sunday =
        /// 0), e.g. Tuesday 08:30 is 2.08:30:00. Add keeps entries unique.
        /// </summary>
        readonly List<TimeSpan> weekSchedule = new List<TimeSpan>();

        /// <summary>
        /// Create an empty weekly scheduling object
        /// </summary>
        public WeeklyRecurrence()
        {
        }

        /// <summary>
        /// Create a weekly scheduling object from an XML document
        /// </summary>
        /// <param name="xml">The document</param>
        public WeeklyRecurrence(string xml)
            : this()
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while parsing.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            LoadXmlDocument(doc);
        }

        /// <summary>
        /// Create a weekly scheduling object from an XML file
        /// </summary>
        /// <param name="fileInfo">The XML file</param>
        public WeeklyRecurrence(FileSystemInfo fileInfo)
            : this()
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(fileInfo.FullName);
            LoadXmlDocument(doc);
        }

        /// <summary>
        /// A list of weekdays and times representing the schedule
        /// </summary>
        public List<TimeSpan> WeekSchedule
        {
            get
            {
                // This is the live list, so items added through it bypass the range and duplicate
                // checks in Add.
                return weekSchedule;
            }
        }

        /// <summary>
        /// Clear the list of all schedule items
        /// </summary>
        public void Clear()
        {
            weekSchedule.Clear();
        }

        /// <summary>
        /// Add a weekday/time to the schedule
        /// </summary>
        /// <param name="dtStart">A time representing the weekday and time to run</param>
        public void Add(DateTime dtStart)
        {
            // Seconds and smaller parts of the time are dropped.
            Add(dtStart.DayOfWeek, dtStart.Hour, dtStart.Minute);
        }

        /// <summary>
        /// Add a weekday and time to the schedule
        /// </summary>
        /// <param name="dow">A weekday to run on</param>
        /// <param name="hours">The hours part, 0 to 23</param>
        /// <param name="minutes">The minutes part, 0 to 59</param>
        public void Add(DayOfWeek dow, int hours, int minutes)
        {
            if (hours < 0 || hours > 23)
            {
                throw new ArgumentOutOfRangeException("hours");
            }
            if (minutes < 0 || minutes > 59)
            {
                throw new ArgumentOutOfRangeException("minutes");
            }
            // The largest value is Saturday 23:59 (6.23:59:00), always under one week, which the
            // wrap-around in GetNextSchedule relies on.
            TimeSpan ts = new TimeSpan((int)(dow), hours, minutes, 0);
            
            // Only add item if it isn't already there
            bool exists = weekSchedule.Contains(ts);
            // Skipping duplicates keeps the pairwise comparison in Equals meaningful.
            if (!exists)
                weekSchedule.Add(ts);
        }

        /// <summary>
        /// Remove a weekday from the schedule
        /// </summary>
        /// <param name="dow">The weekday</param>
        public void Remove(DayOfWeek dow)
        {
            int firstIndex = -1; // -1 means not found
            int rangeLength = 0;

            // Sorting groups all entries of one weekday into one contiguous run, so a single
            // RemoveRange removes them all. This also reorders the list exposed by WeekSchedule.
            weekSchedule.Sort();
            for (int i = 0; i < weekSchedule.Count; i++)
            {
                if (weekSchedule[i].Days == (int)(dow))
                {
                    if (firstIndex == -1)
                        firstIndex = i;
                    rangeLength++;
                }
            }
            if (firstIndex != -1)
                weekSchedule.RemoveRange(firstIndex, rangeLength);
        }

        /// <summary>
        /// Remove a specific weekday and time slot from the schedule
        /// </summary>
        /// <param name="dow">The weekday</param>
        /// <param name="hour">The hours part, 0 to 23</param>
        /// <param name="minute">The minutes part, 0 to 59</param>
        /// <returns>True if successful</returns>
        public bool Remove(DayOfWeek dow, int hour, int minute)
        {
            if (hour < 0 || hour > 23)
            {
                throw new ArgumentOutOfRangeException("hour");
            }
            if (minute < 0 || minute > 59)
            {
                throw new ArgumentOutOfRangeException("minute");
            }
            TimeSpan ts = new TimeSpan((int)(dow), hour, minute, 0);

            // Returns false when the slot is not in the schedule.
            return weekSchedule.Remove(ts);
        }

        /// <summary>
        /// Returns a TimeSpan representing the time until the next item in the schedule items list
        /// </summary>
        /// <returns>The time until the next scheduled item</returns>
        public TimeSpan GetNextSchedule()
        {
            // An empty schedule yields a zero span, the same value as an entry that is due right
            // now.
            if (weekSchedule == null || weekSchedule.Count == 0)
                return new TimeSpan(0);

            // Once the list is sorted, the first entry at or after now is the earliest upcoming
            // one this week.
            weekSchedule.Sort();

            // Transform our current time to a 0-based timespan	format
            DateTime curTime = DateTime.Now;
            TimeSpan curDateTime = new TimeSpan((int)(curTime.DayOfWeek),
                DateTime.Now.Hour, DateTime.Now.Minute,
                DateTime.Now.Second, DateTime.Now.Millisecond);

            // Default is first item in list
            TimeSpan nextDate = weekSchedule[0];

            for (int i = 0; i < weekSchedule.Count; i++) 
            { 	
                // Find the first item in the list that is more recent than the current time
                if (weekSchedule [i] >= curDateTime) 
                { 		
                    // The chosen date is the first item that is larger than the current date/time
                    nextDate = weekSchedule[i];		
                    break; 	
                } 
            }

            // Subtract the timespan of the current date/time (relative day-of-the-week/time) 
            TimeSpan nextDateTime = nextDate - curDateTime; 

            // Example: now is Saturday 22:00 (6.22:00) and the earliest entry is Monday 08:00
            // (1.08:00), so 7.00:00 - 6.22:00 + 1.08:00 = 1.10:00.
            if (nextDateTime.Ticks < 0)	{ 		
                // There was no recurrence date that was larger than our
                // current date/time!  So we take the first - i.e. the 
                // first remaining recurrence :)

                // The formula for this is: (Timespan of 1 week) - current date/time + next day-of-the-week/time
                nextDateTime = new TimeSpan(7,0,0,0) - curDateTime + nextDate; 
            } 
            
            return nextDateTime; 
        }

        /// <summary>
        /// Return this object as an XML string
        /// </summary>
        /// <returns>The XML string</returns>
        public override string ToString()
        {
            // The output has a WeeklyRecurrence root with one element per weekday name, present
            // even when empty, each holding Schedule elements with a Start of "HH:mm".
            // LoadXmlDocument reads back this shape.
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("WeeklyRecurrence");
            doc.AppendChild(root);

            // create weekday overview
            foreach (string weekday in Enum.GetNames(typeof(DayOfWeek)))
            {
                XmlNode nodeFoo = doc.CreateElement(weekday);
                root.AppendChild(nodeFoo);
            }

            foreach (TimeSpan week in weekSchedule)
            {
                DayOfWeek dow = (DayOfWeek)(week.Days);
                // Element names are the DayOfWeek names, so looking up the day's name always finds
                // the element created above.
                XmlElement daySchedule = (XmlElement)root.SelectSingleNode(String.Format("{0}", dow));
                XmlElement node = doc.CreateElement("Schedule");
                // D2 pads to two digits, so 7:05 is written as "07:05".
                node.SetAttribute("Start", String.Format("{0:D2}:{1:D2}", week.Hours, week.Minutes));
                daySchedule.AppendChild(node);
            }
            return doc.InnerXml;
        }

        /// <summary>
        /// A unique hash code for this recurrence
        /// </summary>
        /// <returns>The hash code</returns>
        public override int GetHashCode()
        {
            int hash = 0;
            foreach (TimeSpan ts in weekSchedule)
            {
                // Summing is independent of order, matching Equals, which compares sorted copies;
                // unchecked lets the sum wrap on overflow.
                unchecked { hash += ts.GetHashCode(); }
            }
            return hash;
        }

        /// <summary>
        /// Compares this object to an object
        /// </summary>
        /// <param name="obj">object to compare to</param>
        /// <returns>True if equal</returns>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
                return false;

            // Copies are sorted so that neither instance's exposed list is reordered by comparing.
            List<TimeSpan> mine = new List<TimeSpan>(weekSchedule);
            List<TimeSpan> theirs = new List<TimeSpan>(((WeeklyRecurrence)obj).weekSchedule);
            if (mine.Count != theirs.Count)
                return false;
            mine.Sort();
            theirs.Sort();
            for (int i = 0; i < mine.Count; i++)
            {
                if (mine[i] != theirs[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The number of items in the weekly schedule
        /// </summary>
        public int Count
        {
            get
            {
                return weekSchedule.Count;
            }
        }


        private void LoadXmlDocument(XmlDocument xmlDoc)
        {
            // Expects the root element to be the document's first node, as ToString writes it.
            foreach (XmlNode dayNode in xmlDoc.FirstChild.ChildNodes)
            {				
                // Unserialize 	
                DayOfWeek dow = (DayOfWeek)(Enum.Parse(typeof(DayOfWeek), dayNode.Name));

                foreach (XmlNode workItemNode in dayNode.ChildNodes)
                {
                    // Every child of a day node must be an element; any other node type, such as a
                    // comment, fails this cast.
                    XmlElement workItem = (XmlElement)workItemNode;
                    string scheduleData = workItem.GetAttribute("Start");
                    string[] scheduleItem = scheduleData.Split(':');

                    // Add enforces the hour and minute ranges and drops duplicates.
                    // NumberStyles.None rejects signs and spaces in the minutes.
                    this.Add(dow, Int32.Parse(scheduleItem[0]), Int32.Parse(scheduleItem[1], NumberStyles.None));
                }
            }
        }
    }
}

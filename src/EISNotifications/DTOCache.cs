/*
 * Loads the trait assignment table from TraitAssignment.xml in the program's base directory into a
 * static DataSet, then marks it as loaded.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using MinoTia.Tracing;

namespace MinoTia.EIS.Cache
{
    public class TraitAssignmentDataSet : DataSet
    {
        public DataTable TRAIT_ASSIGNMENT
        {
            // The collection's name indexer gives null when the XML that was read held no such
            // table.
            get { return Tables["TRAIT_ASSIGNMENT"]; }
        }
    }

    public static class DTOCache
    {
        public static bool IsLoaded { get; private set; }
        public static TraitAssignmentDataSet TraitAssignmentDS { get; private set; }

        public static void LoadCache()
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                TraitAssignmentDataSet traitAssignment = new TraitAssignmentDataSet();
                traitAssignment.ReadXml(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TraitAssignment.xml"));
                // Published only after ReadXml succeeds, so a missing or malformed file throws and
                // leaves the previous DataSet and IsLoaded as they were.
                TraitAssignmentDS = traitAssignment;
                IsLoaded = true;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }
    }
}

/*
 * Computes per-device usage figures from a collector database and writes two result files, one for
 * known devices and one for 2-in-1 state samples. Execute runs DevUse_KnownDevices before
 * DevUse_2In1, and each pass opens its own DBQueryEngine on options.IdcDatabaseFilename and writes
 * under options.CollectorDataLocation. The known-device pass reads device status events and power
 * transitions in time order. It keeps one DevUseKnownDevicesRow per guid and hardware-name pair
 * and adds up the seconds while a device is inserted or present, closing any open span at a
 * power-down or at the last timestamp. The 2-in-1 pass hands a single SQL query to LogQueryResults
 * and does not process the rows in C#.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Intel.SUR.Common;
using AnalyzerTask;

namespace DevUseAnalyzer
{
    public class DevUseAnalyzerTask : AnalyzerTaskBase
    {
        /// <summary>
        /// Filename prefix for the known-devices output; V8DEVUSE2IN1 plays the same role for the
        /// 2-in-1 output.
        /// </summary>
        public const string V8DEVUSE4KNOWN = "V8DEVUSE4KNOWN";
        public const string V8DEVUSE2IN1 = "V8DEVUSE2IN1";
        public const string ID = "V8DEVUSE";
        public DevUseAnalyzerTask(List<string> dependencies, string paramString = null)
            : base(ID, dependencies, paramString)
        {

        }
        /// <summary>
        /// The known-devices pass runs first and the 2-in-1 pass second. Each pass catches its own
        /// exceptions inside its database scope, so a failure in the first does not stop the
        /// second. This handler only sees failures outside those scopes, such as constructing a
        /// DBQueryEngine, and logs them both as an ATL message and through options.Logger.
        /// </summary>
        public override void Execute(AnalyzerTaskExecutionOptions options)
        {
            try
            {
                DevUse_KnownDevices kd = new DevUse_KnownDevices();
                kd.Analyze(options,this);
                DevUse_2In1 md = new DevUse_2In1();
                md.Analyze(options, this);
            }
            catch (Exception e)
            {
                LogAtlMessage(SvcLogger.LogLevel.Fatal, SvcLogger.AtlErrorCodes.EXECUTION, $"Exception while running Dev Use analyzer task: {e.Message}", ID);   
                options.Logger.Log(SvcLogger.LogLevel.Fatal, $"Exception while running Dev Use: {e.ToString()}");
            }         
        }

    }
    /// <summary>
    /// Exports the 2-in-1 state samples in time order as the query returns them; no state is kept
    /// between calls.
    /// </summary>
    class DevUse_2In1
    {
        public void Analyze(AnalyzerTask.AnalyzerTaskExecutionOptions options, DevUseAnalyzerTask task)
        {
            // Maps each raw counter value to a code: 2 becomes 'T', 3 'NT' and 1 'U'; any other
            // value yields NULL for twoin1status, but the row is still returned. The join matches
            // both input id and session id, so samples from different sessions that share an input
            // id are not mixed.
            string query = @"
                         SELECT datetime(b.measurement_time) as measurement_time, 
                         case when b.value=2 then 'T' when b.value=3 then 'NT' when b.value=1 then 'U' end as twoin1status  
                         from inputs a inner join counters_ull_time_data b  on a.id_input=b.id_input and a.session_id=b.session_id
                         where ( a.input_description='DEVINTERFACE:::2_IN_1_STATE::' ) order by measurement_time asc ";
                
            using (DBQueryEngine dbqe = new DBQueryEngine())
            {
                try
                {
                    dbqe.InitDBConnection(options.IdcDatabaseFilename, options.Logger);
                    string prefix = DevUseAnalyzerTask.V8DEVUSE2IN1;
                    dbqe.GetV8RowHeader(options.SystemGuid, out prefix, '\u0001');
                    LogQueryResultsConfig config = new LogQueryResultsConfig();
                    config.Prefix = prefix;
                    config.DirectoryPath = options.CollectorDataLocation;
                    config.FilenamePrefix = DevUseAnalyzerTask.V8DEVUSE2IN1;
                    config.Query = query;
                    // LogQueryResults runs config.Query itself on the connection opened above, so
                    // the query has to be set on config before this call.
                    dbqe.LogQueryResults(config);
                }
                catch (Exception e)
                {
                    task.LogAtlMessage(SvcLogger.LogLevel.Fatal, SvcLogger.AtlErrorCodes.EXECUTION, $"Exception while running DevUse2in1 analyzer task: {e.Message}", "DevUseAnalyzerTask");
                   
                    options.Logger.Log(SvcLogger.LogLevel.Fatal, $"Exception while running DevUse2in1 {e.ToString()}");
                }
            }
        }
    }
    /// <summary>
    /// Replays device status events and power transitions in time order to total how long each
    /// known device was inserted or present. It then writes one row per device whose reported
    /// status is not removed.
    /// </summary>
    class DevUse_KnownDevices
    {
        /// <summary>
        /// Source name for this pass's ATL messages, distinct from DevUseAnalyzerTask.ID.
        /// </summary>
        public const string ID = "DevUseAnalyzerTask";
        // Database Columns
        public const string KEY_MEASUREMENT_TIME = "MEASUREMENT_TIME";
        public const string KEY_PRIVATE_DATA = "PRIVATE_DATA";
        public const string KEY_DEV_GUID = "Dev_GUID";
        public const string KEY_DEV_HW_NAME = "Dev_HW_Name";
        public const string KEY_DEV_NAME = "Device_Friendly_Name";
        public const string KEY_STATUS = "Status";
        /// <summary>
        /// Dev_GUID values that mark power rows rather than devices; the query's last branch emits
        /// KEY_STATE_DOWN at the database close time.
        /// </summary>
        public const string KEY_STATE_UP = "SYSTEMPOWERSTAT(1)";
        public const string KEY_STATE_DOWN = "SYSTEMPOWERSTAT(0)";

        // Enum values
        public const int DEV_STATUS_UNKNOWN = 0;
        /// <summary>
        /// INSERTED and PRESENT both count as active throughout the code; REMOVED and any other
        /// value count as inactive.
        /// </summary>
        public const int DEV_STATUS_INSERTED = 1;
        public const int DEV_STATUS_REMOVED = 2;
        public const int DEV_STATUS_PRESENT = 4;

        /// <summary>
        /// Running state for one device, keyed by dev_uqid. measurement_time is the start of the
        /// current usage span rather than the first sighting; it moves on each change to active,
        /// each removal and each power-off while active.
        /// </summary>
        public class DevUseKnownDevicesRow
        {
            public int dev_uqid;
            public DateTime measurement_time;
            public int private_data;
            public string dev_guid;
            public string dev_hw_name;
            public string dev_friendly_name;
            /// <summary>
            /// This default applies only to objects built without setting dev_status; the
            /// construction in Analyze sets it explicitly.
            /// </summary>
            public int dev_status = DEV_STATUS_REMOVED;
            public double dev_usage_seconds = 0;
            /// <summary>
            /// dev_status_cache holds the status before the latest change. dev_status_first is
            /// reported as the status column and decides whether the device is written at all.
            /// </summary>
            public int dev_status_cache = 0;
            public int dev_status_first = 0;

            // powerstat() handles system hibernate state
            //  - in ack use case our statuses are:
            //    DeviceRemovalComplete, DeviceInstallStarted and DevicePathAccessed
            //  - atl us case statuses are:
            //    DEV_STATUS_INSERTED, DEV_STATUS_REMOVED and DEV_STATUS_PRESENT
            public double powerstat(bool poweroff, DateTime ts)
            {
                // With poweroff true and the device active, this closes the open span. For
                // example, a device inserted at 10:00:00 and powered off at 10:30:00 gains 1800
                // seconds, its base moves to 10:30:00 and it is marked removed, so a later
                // power-down adds nothing. Inactive devices, or poweroff false, leave every field
                // unchanged; the total is returned either way, and dev_status_first is never
                // touched.
                if (poweroff && (dev_status == DEV_STATUS_INSERTED || dev_status == DEV_STATUS_PRESENT))
                {
                    dev_usage_seconds += (ts - measurement_time).TotalSeconds;
                    measurement_time = ts;
                    dev_status_cache = dev_status;
                    dev_status = DEV_STATUS_REMOVED;
                }

                return dev_usage_seconds;
            }
        }
        public void Analyze(AnalyzerTask.AnalyzerTaskExecutionOptions options,DevUseAnalyzerTask task)
        {
            // Combines three row sources. Device events pivot the string attributes and the status
            // counter that share a measurement time and private data into one row. Power
            // transitions reuse the same column names for unrelated input fields. One synthetic
            // KEY_STATE_DOWN row at CLOSE_TIME_LOCAL ends spans still open at close. The loop
            // depends on the ascending order, because usage is computed as ts minus a stored
            // earlier time.
            string DevUseKnownDevices_query = @"

                SELECT

                    A.MEASUREMENT_TIME as MEASUREMENT_TIME,
	                A.PRIVATE_DATA as PRIVATE_DATA,
	                MAX(CASE WHEN A.INPUT_DESCRIPTION='DEVINTERFACE:::DEV_GUID::' THEN A.VALUE END) AS Dev_GUID,
	                MAX(CASE WHEN A.INPUT_DESCRIPTION='DEVINTERFACE:::DEVICE_HW_NAME::' THEN A.VALUE END) AS Dev_HW_Name,
                    MAX(CASE WHEN A.INPUT_DESCRIPTION='DEVINTERFACE:::DEVICE_FRIENDLY_NAME::' THEN A.VALUE END) AS Device_Friendly_Name,
                    MAX(CASE WHEN B.INPUT_DESCRIPTION='DEVINTERFACE:::STATUS::' THEN B.VALUE END) AS Status

                FROM

                    (
                        SELECT
                            I.INPUT_DESCRIPTION,
                            S.MEASUREMENT_TIME,
                            S.PRIVATE_DATA,
                            S.VALUE
                        FROM INPUTS I
                        INNER JOIN COUNTERS_STRING_TIME_DATA  S
                        ON I.ID_INPUT = S.ID_INPUT AND I.SESSION_ID=S.SESSION_ID
                        WHERE (
                            I.INPUT_DESCRIPTION='DEVINTERFACE:::DEV_GUID::'
                            OR I.INPUT_DESCRIPTION='DEVINTERFACE:::DEVICE_HW_NAME::'
                            OR I.INPUT_DESCRIPTION='DEVINTERFACE:::DEVICE_FRIENDLY_NAME::'
                            )
                    )
                A INNER JOIN
                    (
                        SELECT
                            D.INPUT_DESCRIPTION,
                            U.MEASUREMENT_TIME,
                            U.PRIVATE_DATA,
                            U.VALUE
                        FROM INPUTS D
                        INNER JOIN COUNTERS_ULL_TIME_DATA U
                        ON D.ID_INPUT = U.ID_INPUT AND D.SESSION_ID=U.SESSION_ID
                        WHERE D.INPUT_DESCRIPTION='DEVINTERFACE:::STATUS::'
                    ) B
                ON A.MEASUREMENT_TIME=B.MEASUREMENT_TIME AND A.PRIVATE_DATA=B.PRIVATE_DATA
                GROUP BY
                A.MEASUREMENT_TIME, A.PRIVATE_DATA

                UNION 

                SELECT
		
			        UU.MEASUREMENT_TIME,
			        UU.PRIVATE_DATA,
			        II.INPUT_NAME AS Dev_GUID,
			        II.INPUT_DESCRIPTION AS Dev_HW_Name,
			        II.GUID AS Device_Friendly_Name,
			        II.ID_INPUT AS Status
		
		        FROM

                INPUTS II INNER JOIN COUNTERS_ULL_TIME_DATA UU
		        ON II.ID_INPUT = UU.ID_INPUT 
				and II.session_id = UU.session_id
		        WHERE INPUT_DESCRIPTION IN ('OS:::SSTATE_DOWN::','OS:::SSTATE_UP::')
				GROUP BY UU.MEASUREMENT_TIME, UU.PRIVATE_DATA
				
				UNION 
				select 
				    MAX(VALUE) as MEASUREMENT_TIME,
				    0 as PRIVATE_DATA,
				    'SYSTEMPOWERSTAT(0)' AS Dev_GUID,
				    KEY AS Dev_HW_Name,
				    SESSION_ID AS GUID,
				    0 AS Status
				    from DB_META_DATA
				WHERE KEY = 'CLOSE_TIME_LOCAL'

				ORDER BY MEASUREMENT_TIME ASC	

                
                ";

            using (DBQueryEngine dbqe = new DBQueryEngine())
            {
                try
                {
                    dbqe.InitDBConnection(options.IdcDatabaseFilename, options.Logger);
                  
                    // retrieve data from query
                    //
                    DataTable dt = dbqe.RetrieveTableData(DevUseKnownDevices_query);

                    string prefix = DevUseAnalyzerTask.V8DEVUSE4KNOWN;
                    dbqe.GetV8RowHeader(options.SystemGuid, out prefix, '\u0001');

                    // table holding the per device results
                    DataTable dev_use_table = new DataTable();
                    // Columns are filled by position from the object array built in the flush
                    // loop, so their order must match it.
                    dev_use_table.Columns.Add("ts", typeof(string));
                    dev_use_table.Columns.Add("device", typeof(string));
                    dev_use_table.Columns.Add("hw_name", typeof(string));
                    dev_use_table.Columns.Add("name", typeof(string));
                    dev_use_table.Columns.Add("duration", typeof(double));
                    dev_use_table.Columns.Add("status", typeof(int));

                    // With no rows, nothing is written and only a warning is logged.
                    if (dt.IsInitialized && dt.Rows.Count > 0)
                    {
                        // variable to track last measurement_time data was received
                        // this will be used for bookkeeping at the end
                        DateTime last_ts = new DateTime();
                        // data structure to maintain rows we've seen for further processing
                        List<DevUseKnownDevicesRow> devices =
                            new List<DevUseKnownDevicesRow>();

                        foreach (DataRow r in dt.Rows)
                        {
                            // fetch device identifiers
                            string guid = r[KEY_DEV_GUID].ToString();
                            string hw_name = r[KEY_DEV_HW_NAME].ToString();

                            // get current metric timestamp
                            DateTime ts = (DateTime)r[KEY_MEASUREMENT_TIME];

                            // get current device status
                            int cur_status = Convert.ToInt32(r[KEY_STATUS]);
                            // Status is converted for every row, including power rows, where the
                            // column carries an input id; the value is only used on device rows.
                            int cached_status = cur_status;
                            int first_status = cur_status;

                            
                            // generate and hash device unique id
                            int this_device_unique_id = new
                                ValueTuple<string, string> (guid, hw_name).GetHashCode();
                            // Every row, power rows included, updates last_ts, so it ends as the
                            // time of the final row.
                            last_ts = ts;
                            int seen_index = -1;

                            // A power-down closes the span of every active device at this row's
                            // time. A power-up changes nothing, so devices stay removed until
                            // their next status event.
                            if (guid.Equals(KEY_STATE_DOWN))
                            {
                                foreach (DevUseKnownDevicesRow x in devices)
                                {
                                    x.powerstat(true, ts);
                                }
                            }
                            else if (!guid.Equals(KEY_STATE_UP))
                            {
                                // Devices are matched by the hash of the (guid, hw_name) pair
                                // only, so the same pair seen with different private data or a
                                // different friendly name updates one entry. seen_index keeps the
                                // match position for the updates below.
                                bool is_present = (seen_index = devices.
                                    FindIndex(delegate (DevUseKnownDevicesRow o)
                                    { return o.dev_uqid == this_device_unique_id; })) > -1;
                                // are we seeing this device for the first time?
                                //
                                if (is_present)
                                {
                                    // asssign cached_status from device cache
                                    cached_status = devices[seen_index].dev_status;
                                    // Trace: INSERTED at t0 sets the base to t0. PRESENT at t1
                                    // leaves the base alone because the device is already active.
                                    // REMOVED at t2 adds t2 minus t0 seconds and records the
                                    // previous active status as first_status.
                                    switch (cur_status)
                                    {
                                        case DEV_STATUS_REMOVED:
                                            // Time is added only if the device was active, but the
                                            // base moves to ts either way. first_status takes the
                                            // prior status, so a device removed twice in a row
                                            // ends with first_status REMOVED.
                                            if (cached_status == DEV_STATUS_INSERTED || cached_status == DEV_STATUS_PRESENT)
                                            {
                                                devices[seen_index].dev_usage_seconds += (ts - devices[seen_index].measurement_time).TotalSeconds;
                                            }

                                            // update usage time calc base
                                            devices[seen_index].measurement_time = ts;
                                            first_status = cached_status;
                                            cached_status = DEV_STATUS_REMOVED;
                                            break;
                                        case DEV_STATUS_INSERTED:
                                        case DEV_STATUS_PRESENT:
                                            // A repeated INSERTED or PRESENT while already active
                                            // keeps the original base, so the span is not cut
                                            // short.
                                            if (cached_status != DEV_STATUS_INSERTED && cached_status != DEV_STATUS_PRESENT)
                                            {
                                                // update usage time calc base
                                                devices[seen_index].measurement_time = ts;
                                                cached_status = cur_status;
                                                first_status = cur_status;
                                            }
                                            break;
                                        // Any other status, such as DEV_STATUS_UNKNOWN, adds no
                                        // time. It still becomes dev_status below, so the device
                                        // counts as inactive afterwards and that value is
                                        // reported.
                                        default:
                                            break;
                                    }
                                    // All three fields are written back for every existing-device
                                    // row, whichever case ran.
                                    devices[seen_index].dev_status = cur_status;
                                    devices[seen_index].dev_status_cache = cached_status;
                                    devices[seen_index].dev_status_first = first_status;
                                }
                                else
                                {
                                    // A first sighting starts the span at ts and sets all three
                                    // statuses to the observed one, even when that status is
                                    // REMOVED.
                                    int pd = Convert.ToInt32(r[KEY_PRIVATE_DATA]);
                                    string dev_friendly_name = r[KEY_DEV_NAME].ToString();

                                    DevUseKnownDevicesRow dev = new DevUseKnownDevicesRow()
                                    {
                                        dev_uqid = this_device_unique_id,
                                        measurement_time = ts,
                                        private_data = pd,
                                        dev_guid = guid,
                                        dev_hw_name = hw_name,
                                        dev_friendly_name = dev_friendly_name,
                                        dev_status = cur_status,
                                        dev_status_cache = cur_status,
                                        dev_status_first = cur_status
                                    };

                                    // push newly seen device to list

                                    devices.Add(dev);
                                }
                            }
                            
                        }

                        // post processing - 
                        //		  1. flush activation cache on unclosed activations
                        //		  2. collect device stats into the results table
                        // flush
                        foreach (var d in devices)
                        {
                            // Closes any span still open at the last row's time; devices that are
                            // already inactive are unaffected.
                            d.powerstat(true, last_ts);
                            // The timestamp written is the device's last base time, not its first
                            // appearance. Math.Round uses banker's rounding by default, so 1800.5
                            // seconds becomes 1800 and 1801.5 becomes 1802.
                            object[] row = new object[] {
                                       d.measurement_time.ToString("yyyy-MM-dd HH:mm:ss")
                                       , d.dev_guid
                                       , d.dev_hw_name
                                       , d.dev_friendly_name
                                       , Math.Round(d.dev_usage_seconds)
                                       , d.dev_status_first };

                            // Devices reported as REMOVED are left out, for example one first seen
                            // as removed and never inserted.
                            if ((int)row[5] != DEV_STATUS_REMOVED)
                            {
                                dev_use_table.Rows.Add(row);
                            }

                        }

                        LogQueryResultsConfig config = new LogQueryResultsConfig();

                        config.Prefix = prefix;
                        config.DirectoryPath = options.CollectorDataLocation;
                        config.FilenamePrefix = DevUseAnalyzerTask.V8DEVUSE4KNOWN;

                        // Unlike the 2-in-1 pass, this writes the table computed above rather than
                        // a query result.
                        dbqe.logDataTableResults(config, dev_use_table);
                    }
                    else
                    {
                        task.LogAtlMessage(SvcLogger.LogLevel.Warning, SvcLogger.AtlErrorCodes.DataNotFound, $"No metrics found to associal with Known Devices", ID);

                    }
                }
                catch (Exception e)
                {
                    // Failures here are logged only as an ATL message carrying the full exception
                    // text, not through options.Logger.
                    task.LogAtlMessage(SvcLogger.LogLevel.Fatal, SvcLogger.AtlErrorCodes.EXECUTION, $"Exception while running DevUseForKnown analyzer task: {e.ToString()}", ID);
                }
            }
        }
    }
}

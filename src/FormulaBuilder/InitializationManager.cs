/*
 * A lazily created singleton whose EnsureInitialized prepares data for the formula builder. It
 * first loads period reference data synchronously; a failure there is logged and does not stop the
 * rest. It then requests metric search data and six further reference data types, and queues
 * CheckEstimateSettings on the thread pool. Finally it sets the menu rule set and marks itself
 * initialized. CheckEstimateSettings keeps the user's estimates vendor setting pointing at a
 * vendor that still appears among the menu items, and falls back to -1 when no item qualifies.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace LanbeLio.OfficeFormulas.FormulaBuilder
{
    using LanbeLio.Client;
    using LanbeLio.Client.Menus;
    using LanbeLio.Client.RefData;
    using FENDALIO.Logging;
    using FENDALIO.Settings;
    using LanbeLio.Excel.Addin;
    using LanbeLio.OfficeFormulas.Builder.Metrics;
    using LanbeLio.OfficeFormulas.Builder.Services;

    public class InitializationManager
    {
        /// <summary>
        /// Assigned only inside EnsureDefault, under the lock.
        /// </summary>
        static InitializationManager _default;
        static object _sync = new object();
        /// <summary>
        /// True once EnsureInitialized has reached its end; work queued to the thread pool there
        /// may still be running.
        /// </summary>
        bool _initialized;

        /// <summary>
        /// Double-checked locking: the unlocked test skips the lock once the instance exists, and
        /// the locked test stops two racing threads from both creating it.
        /// </summary>
        static void EnsureDefault()
        {
            if (_default == null)
            {
                lock (_sync)
                {
                    if (_default == null)
                    {
                        InitializationManager obj = new InitializationManager();
                        // Makes the constructor's writes visible before the reference is
                        // published, so a thread passing the unlocked check never sees a partly
                        // built object.
                        Thread.MemoryBarrier();
                        _default = obj;
                    }
                }
            }
        }

        /// <summary>
        /// initialize the singleton
        /// </summary>
        public static void Initialize()
        {
            // Only creates the instance; it does not call EnsureInitialized.
            EnsureDefault();
        }

        /// <summary>
        /// get the singleton instance
        /// </summary>
        public static InitializationManager Default
        {
            get
            {
                EnsureDefault();
                return _default;
            }
        }

        public bool Initialized
        {
            get { return _initialized; }
        }

        public void EnsureInitialized()
        {
            Logger log = TraceLogger.Instance.Get(TraceCategory.ExcelFormulaBuilder);

            log.TraceEvent(TraceEventType.Verbose, (int)TraceId.ExcelAddin_General, "LanbeLio.Excel.Client.InitializationManager.EnsureInitialized() - Enter");
            log.TraceEvent(TraceEventType.Information, (int)TraceId.ExcelAddin_General, "LanbeLio.Excel.Client.InitializationManager.EnsureInitialized() - Initializing");

            // Ensure Period listing
            // Get the period references
            try
            {
                // The returned data is discarded; the call matters for loading periods into the
                // reference data manager.
                RefDataManager.Default.GetRefData<PeriodConstants>(RefDataType.Periods);
            }
            catch (Exception ex)
            {
                Logger.Default.Error(ex);
            }

            // Ensure Metric listing
            MetricSearchDataManager.Default.AsyncEnsureMetricSearchData();

            RefDataManager.Default.AsyncEnsureRefData(RefDataType.Country, RefDataManager.DataRefreshMode.Full_NoUI);
            RefDataManager.Default.AsyncEnsureRefData(RefDataType.Frequency, RefDataManager.DataRefreshMode.Full_NoUI);
            RefDataManager.Default.AsyncEnsureRefData(RefDataType.DataItem, RefDataManager.DataRefreshMode.Full_NoUI);
            RefDataManager.Default.AsyncEnsureRefData(RefDataType.Contributors, RefDataManager.DataRefreshMode.Full_NoUI);
            RefDataManager.Default.AsyncEnsureRefData(RefDataType.Sectors, RefDataManager.DataRefreshMode.Full_NoUI);
            RefDataManager.Default.AsyncEnsureRefData(RefDataType.Exchanges, RefDataManager.DataRefreshMode.Full_NoUI);


            // CheckEstimateSettings catches its own exceptions, which matters because an unhandled
            // exception on a thread-pool thread ends the process.
            ThreadPool.QueueUserWorkItem(CheckEstimateSettings);
            MenuManager.Default.SetRuleSet(0, true);  

            // Reached only if no call after the period load throws, since those calls sit outside
            // any try.
            _initialized = true;

            log.TraceEvent(TraceEventType.Verbose, (int)TraceId.ExcelAddin_General, "LanbeLio.Excel.Client.InitializationManager.EnsureInitialized() - Exit");
        }

        //Check if the default Estimate data vendor setting has been deleted and 
        //if so, set the value to the default-ranked Estimates Data vendor in menu,
        //else to the first Estimates Data vendor by sort order,
        //or none if there is no such vendor.
        private void CheckEstimateSettings(object o)
        {
            try
            {
                // Start values act as ceilings: only ranks and sort orders from 1 to 9998 can ever
                // be chosen.
                int defaultRank = 9999;
                int firstSortOrder = 9999;

                // The stored id is an int, so it is turned into a string to compare against each
                // item's string Value.
                string currentDataVendorId = UserOfficeSettings.Default.EstimatesDataVendorId.ToString();
                string defaultDataVendorId = null;
                string sortOrderFirstVendorId = null;
                bool foundCurrent = false;

                MenuItemCollection items =  MenuManager.Default.GetItemsForControl(ControlId.FormulaEstimatesDataVendorOptions);
                if (items == null)
                    return;

                // Example: A (rank 2, sort 1), B (rank 1, sort 3), C (rank 0, sort 0). B becomes
                // the default candidate and A the sort-order candidate. Because comparisons are
                // strict, ties go to the earlier item.
                foreach (MenuItem item in items)
                {
                    //if the rank is 0 (<1) then it should not be DEFAULT
                    if (item.DefaultRank > 0 && item.DefaultRank < defaultRank)
                    {
                        defaultRank = item.DefaultRank;
                        defaultDataVendorId = item.Value;
                    }

                    //if the sortorder is 0 then it's default sortorder else it's first sortorder
                    if (item.SortOrder > 0 && item.SortOrder < firstSortOrder)
                    {
                        firstSortOrder = item.SortOrder;
                        sortOrderFirstVendorId = item.Value;
                    }

                    if (item.Value == currentDataVendorId)
                    {
                        foundCurrent = true;
                    }
                }

                // The setting changes only when the stored vendor matches no menu item; a valid
                // choice is kept.
                if (foundCurrent == false)
                {
                    if (string.IsNullOrEmpty(defaultDataVendorId) == false)
                    {
                        // A non-numeric Value makes int.Parse throw; the catch logs it and the
                        // setting stays unchanged.
                        UserOfficeSettings.Default.EstimatesDataVendorId = int.Parse(defaultDataVendorId);
                    }
                    else if (string.IsNullOrEmpty(sortOrderFirstVendorId) == false)
                    {
                        UserOfficeSettings.Default.EstimatesDataVendorId = int.Parse(sortOrderFirstVendorId);
                    }
                    else
                    {
                        // Neither candidate was found, so the setting falls back to -1.
                        UserOfficeSettings.Default.EstimatesDataVendorId = -1;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Default.Error(e);
            }
        }
    }
}

/*
 * Tracks whether the device may keep working without reaching the network, and stores everything
 * that must later reach the server in a local SQLite database through Entity Framework Core.
 * Initialize builds the single instance, checks the operator license id against the stored one,
 * loads the offline-minute limit, timestamps and consumables, and then starts a background thread.
 * On each pass that thread pings a host, uses failed pings and elapsed minutes to decide whether
 * offline work is still allowed, replays queued operations when it is, and refreshes the stored
 * timestamps. The lock named locker guards flags and settings, and locker_db guards every use of
 * the one shared database context. Other callers queue operations, consumables and material
 * quantities for the thread to send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Telrotia.Validation;
using Telrotia.Validation.DB;
using static Telrotia.Validation.Logger;
using Microsoft.EntityFrameworkCore;
using SQLitePCL;

sealed partial class OfflineTracker : IDisposable
{
    #region Constants

    /// <summary>
    /// Set once by Initialize; GetInstance returns null until Initialize has run.
    /// </summary>
    private static OfflineTracker instance = null;
    /// <summary>
    /// License id last passed to SetCurrentData. PersistCurrentData writes this value back into the
    /// single UserData row without checking it.
    /// </summary>
    private static String operationsLicenseId = String.Empty;

    #endregion

    #region Private Fields

    /// <summary>
    /// Stop sets this flag and the background thread reads it before each pass.
    /// </summary>
    private Boolean exit = false;
    private Thread checkThread;
    private Object locker = new Object();
    private Object locker_db = new Object();

    /// <summary>
    /// True when an offline-minute limit of zero or more is configured. SetOfflineMinutes(-1) turns
    /// it off.
    /// </summary>
    private Boolean offlineMode = false;
    /// <summary>
    /// Whether offline work is still allowed. IsOfflineAllowed reports it only while offline mode
    /// is on.
    /// </summary>
    private Boolean connectionIsValid = false;
    /// <summary>
    /// Expiry flag. It is set by a license id that is not the next increment, by too many elapsed
    /// offline minutes, or by a clock found to have moved back. Only a successful ping in the
    /// thread loop clears it.
    /// </summary>
    private Boolean disconnectedUntilAllowed = false;
    /// <summary>
    /// Time of the last successful communication. It is loaded from the LAST_COMMUN stamp and
    /// compared with now by CheckOfflineElapsed.
    /// </summary>
    private DateTime timeConnectionIsValid;
    /// <summary>
    /// Age after which done operations are purged. Each pass recomputes it as the offline minutes
    /// plus 10, so a 1440-minute limit gives 1450 minutes.
    /// </summary>
    private TimeSpan totalTimeConnectionIsExpired = TimeSpan.FromDays(1);
    /// <summary>
    /// When true, the thread skips all work on its passes and QueueIsEmpty returns true without
    /// querying.
    /// </summary>
    private Boolean definedOffline = false;
    /// <summary>
    /// Host that Ping targets. Initialize sets it to the activation id.
    /// </summary>
    private String serialActivation;
    /// <summary>
    /// A value of -1 means GetOfflineMinutes falls back to the database value.
    /// </summary>
    private long overrideOfflineMinutesDelay = -1;
    private int checkWaitingTimeLength = 1000;
    /// <summary>
    /// Number of failed pings tolerated. The counter must exceed it, so with 10 the eleventh
    /// failure withdraws offline work.
    /// </summary>
    private int checkSendPending = 10;
    /// <summary>
    /// Number of passes with a good ping after which the expire-time operation runs even when sync
    /// is not allowed.
    /// </summary>
    private int checkInterrupted = 300;
    private int deadLockCounter;
    /// <summary>
    /// timeoutPending collects the loop's seconds, and SaveTimeStamp commits only after more than
    /// checkTimeout seconds have built up, unless it is forced.
    /// </summary>
    private int checkTimeout = 10;
    private TimeSpan timeoutPending = TimeSpan.FromSeconds(0);
    /// <summary>
    /// The key is always 1, so every thread shares one context, and locker_db must be held while it
    /// is used.
    /// </summary>
    private Dictionary<int, ValidationDbContext> context;
    private String serverUrl;
    private Boolean syncAllowed = true;
    private String operatorLicenseId = String.Empty;
    /// <summary>
    /// SetLicenseId enables sync only on its first call.
    /// </summary>
    private Boolean firstLicenseId = true;
    /// <summary>
    /// Class name of the previously recorded operation. UpdatePrint merging compares against it.
    /// </summary>
    private String lastUpdatePrint = String.Empty;

    #endregion

    #region Public Methods

    /// <summary>
    /// The thread is created here but only started by Initialize, after the stored data is loaded.
    /// </summary>
    OfflineTracker()
    {
        this.checkThread = new Thread(CheckConnectionValidThread);
    }

    /// <summary>
    /// Property GetInstance
    /// </summary>
    /// <returns>OfflineTracker instance</returns>
    public static OfflineTracker GetInstance()
    {
        return instance;
    }

    /// <summary>
    /// Only the first call does any work; later calls return None and change nothing. The thread
    /// starts after offline minutes, timestamps and consumables are loaded, so its first pass sees
    /// the stored limits. Any exception is logged and returned as Unknown, and the instance stays
    /// assigned.
    /// </summary>
    public static TagException.ErrorCode Initialize(String activationId, String licenseId)
    {
        TagException.ErrorCode ret = TagException.ErrorCode.None;
        if (instance == null)
        {
            try
            {
                instance = new OfflineTracker();
                GetInstance().serialActivation = activationId;
                GetInstance().SetCurrentData(AppState.GetInstance().GetModelsVersion());
                Batteries_V2.Init();
                GetInstance().SetCurrentData(licenseId);
                // load offline data from database
                GetInstance().LoadOfflineData();
                GetInstance().InitTimeStamps();
                GetInstance().LoadConsumables();

                GetInstance().checkThread.Start();

                // A stored value of zero or more turns offline mode on. A stored value of -1
                // leaves it off.
                GetInstance().SetOffline(GetInstance().GetOfflineMinutesFromDatabase() >= 0);
            }
            catch (Exception e)
            {
                TheLogger.LogWriteLine(e.Message);
                ret = TagException.ErrorCode.Unknown;
            }
        }
        return ret;
    }

    /// <summary>
    /// With exactly one UserData row, the new id must equal the stored id plus one unless offline
    /// work is currently allowed. For example, stored 41 and new 42 passes, but new 45 while
    /// disallowed returns OfflineExpired, raises the expiry flag and queues an anomaly. A
    /// non-numeric value throws inside Convert, returns OfflineExpired and leaves the row
    /// unchanged. With any other row count, an anomaly is queued and a new row is added.
    /// </summary>
    private TagException.ErrorCode SetAndValidateOperatorLicenseId(String licenseId)
    {
        lock (this.locker_db)
        {
            TagException.ErrorCode ret = TagException.ErrorCode.None;
            ValidationDbContext context = GetOperationsDB();
            if (context.Set<UserData>().Count() == 1)
            {
                UserData actualLicenseData = context.Set<UserData>().First();
                try
                {
                    int actualLicenseId = Convert.ToInt32(actualLicenseData.data);
                    int newLicenseId = Convert.ToInt32(licenseId);
                    if (actualLicenseId != (newLicenseId - 1) && !connectionIsValid)
                    {
                        ret = TagException.ErrorCode.OfflineExpired;
                        SetExpiryRaised(true);
                        TheLogger.LogWriteLine(String.Format("New license ID {0} is not the increment of the last one {1}", newLicenseId-1, actualLicenseId));
                        RaiseAnomaly(SendAnomalyMessage.AnomalyKind._01_PowerOffAbitrary,
                                                String.Format("New license ID {0} is not the increment of the last one {1}", newLicenseId-1, actualLicenseId));

                    }
                    // The new id replaces the stored one even when the check failed, so the next
                    // call is compared against it.
                    actualLicenseData.data = licenseId;
                }
                catch (Exception)
                {
                    ret = TagException.ErrorCode.OfflineExpired;
                }

            }
            else
            {
                RaiseAnomaly(SendAnomalyMessage.AnomalyKind._03_DatabaseLicenseNotFound,
                                            String.Format("Add new operator license {0}", licenseId));
                context.Set<UserData>().Add(new UserData{data = licenseId});
            }
            context.SaveChanges();
            return ret;
        }
    }

    /// <summary>
    /// The anomaly is queued as a pending Operation for SendPendingMessages to send. It is called
    /// while locker_db is already held, and C# locks are reentrant on the same thread, so
    /// RecordOperation can take that lock again.
    /// </summary>
    public void RaiseAnomaly(SendAnomalyMessage.AnomalyKind anomalyType, String description)
    {
        SendAnomalyMessage sAnomalyMsg = new SendAnomalyMessage();
        sAnomalyMsg.anomalyType = (int) anomalyType;
        sAnomalyMsg.description = description;
        sAnomalyMsg.remoteLicenseID = GetLicenseId();
        RecordOperation(sAnomalyMsg, typeof(SendAnomalyMessage).FullName, sAnomalyMsg.serialize(), false);
    }

    public TagException.ErrorCode SetCurrentData(String licenseId)
    {
        operationsLicenseId = licenseId;
        return SetAndValidateOperatorLicenseId(licenseId);
    }

    /// <summary>
    /// Does nothing to the data unless exactly one UserData row exists; SaveChanges still runs.
    /// </summary>
    internal void PersistCurrentData()
    {
        lock (this.locker_db)
        {
            ValidationDbContext context = GetOperationsDB();
            if (context.Set<UserData>().Count() == 1)
            {
                UserData actualLicenseData = context.Set<UserData>().First();
                try
                {
                   actualLicenseData.data = operationsLicenseId;
                }
                catch (Exception)
                {
                }

            }
            context.SaveChanges();
        }
    }

    public Boolean IsOffline()
    {
        lock (this.locker)
        {
            return offlineMode;
        }
    }

    public void SetOffline(Boolean c)
    {
        lock (this.locker)
        {
            offlineMode = c;
        }
    }

    /// <summary>
    /// The override wins when it is zero or more. Otherwise the database value is used, which reads
    /// as 0 when no OfflineData row exists.
    /// </summary>
    public long GetOfflineMinutes()
    {
        return overrideOfflineMinutesDelay >= 0?
                overrideOfflineMinutesDelay
                : GetOfflineMinutesFromDatabase();
    }

    /// <summary>
    /// Example: 60 enables offline mode with a 60-minute limit, and -1 disables it. The database is
    /// updated only if its row already exists.
    /// </summary>
    public void SetOfflineMinutes(long minutes)
    {
        overrideOfflineMinutesDelay = minutes;
        SetOfflineMinutesDelayDataBase(minutes);
        SetOffline(minutes >= 0);
    }

    public Boolean IsExpiryRaised()
    {
        lock (this.locker)
        {
            return disconnectedUntilAllowed;
        }
    }

    private void SetExpiryRaised(Boolean c)
    {
        lock (this.locker)
        {
            disconnectedUntilAllowed = c;
        }
    }

    public Boolean IsQueueDrained()
    {
        lock (this.locker)
        {
            return definedOffline;
        }
    }

    public void SetQueueDrained(Boolean c)
    {
        lock (this.locker)
        {
            definedOffline = c;
        }
    }

    public String GetPingHost()
    {
        lock (this.locker)
        {
            return serialActivation;
        }
    }

    public void SetPingHost(String host)
    {
        lock (this.locker)
        {
            serialActivation = host;
        }
    }

    /// <summary>
    /// Returns true whenever offline mode is off. IsOffline takes the same lock again, which is
    /// allowed because the lock is reentrant.
    /// </summary>
    public Boolean IsOfflineAllowed()
    {
        lock (this.locker)
        {
            if (!IsOffline())
            {
                return true;
            }
            return connectionIsValid;
        }
    }

    public void SetOfflineAllowed(Boolean c)
    {
        lock (this.locker)
        {
            connectionIsValid = c;
        }
    }

    /// <summary>
    /// Passing true makes the thread leave its loop after the current sleep. Join then blocks until
    /// the thread has written its final timestamps.
    /// </summary>
    public void Stop(Boolean e)
    {
        lock (this.locker)
        {
            exit = e;
        }
        checkThread.Join();
    }

    public Boolean IsStopRequested()
    {
        lock (this.locker)
        {
            return exit;
        }
    }

    public Boolean IsReadyToSync()
    {
        return QueueIsEmpty() && IsOfflineAllowed();
    }

    /// <summary>
    /// Counts every pending operation, anomaly messages included.
    /// </summary>
    public Boolean AllOperationsDone()
    {
        lock (this.locker_db)
        {
            ValidationDbContext context = GetOperationsDB();

            if (context.Set<Operation>().Count(o => !o.done) > 0)
            {
                return false;
            }
            return true;

        }
    }

    /// <summary>
    /// Pending anomaly messages do not count here, so only real work keeps the queue non-empty.
    /// </summary>
    public Boolean QueueIsEmpty()
    {
        if (IsQueueDrained())
        {
            return true;
        }
        lock (this.locker_db)
        {
            ValidationDbContext context = GetOperationsDB();
            if (context.Set<Operation>().Count(o => !o.done && o.className != typeof(SendAnomalyMessage).FullName) > 0)
            {
                return false;
            }
            return true;
        }
    }

    public int GetLoopInterval()
    {
        lock (this.locker)
        {
            return checkWaitingTimeLength;
        }
    }

    public void SetLoopInterval(int milliseconds)
    {
        lock (this.locker)
        {
            checkWaitingTimeLength = milliseconds;
        }
    }

    public int GetMaxOfflineAttempts()
    {
        lock (this.locker)
        {
            return checkSendPending;
        }
    }

    public void SetMaxOfflineAttempts(int attempts)
    {
        lock (this.locker)
        {
            checkSendPending = attempts;
        }
    }

    /// <summary>
    /// The local connectionIsValid hides the field of the same name. Here it holds this pass's ping
    /// result, while the field holds whether offline work is allowed.
    /// </summary>
    private void CheckConnectionValidThread()
    {
        timeoutPending = TimeSpan.FromSeconds(checkTimeout+1);
        int connectionNotValidCounter = 0;
        deadLockCounter = 0;
        OfflineExpireTimeOp offlineExpireTimeOp;
        Boolean connectionIsValid;
        // Starting as true makes the first successful ping trigger a clock sync.
        Boolean wasDisconnected = true;
        while (!IsStopRequested())
        {
            if (!IsQueueDrained())
            {
                // Any exception in a pass is swallowed, and the loop still sleeps and tries again.
                try
                {
                    // Integer division: 1500 ms adds 1 second and anything below 1000 ms adds
                    // nothing.
                    int seconds = GetLoopInterval() / 1000;
                    timeoutPending += TimeSpan.FromSeconds(seconds);
                    connectionIsValid = Ping(GetPingHost());
                    if (!connectionIsValid)
                    {
                        connectionNotValidCounter++;
                    }

                    // Connection tracking and sending happen only in offline mode or while some
                    // operation is still pending.
                    if (IsOffline() || !AllOperationsDone())
                    {
                        Boolean actualConnectionIsValid = IsOfflineAllowed();

                        // The failure counter is reset only by a successful ping inside this
                        // branch, so failures build up across passes until then.
                        if (actualConnectionIsValid && connectionNotValidCounter > GetMaxOfflineAttempts())
                        {
                            SetOfflineAllowed(false);
                            TheLogger.LogWriteLine("CheckInternetConnection disconnected");
                        }
                        else if (connectionIsValid)
                        {
                            // The clock is resynced on the first success, and again whenever
                            // offline work had been withdrawn.
                            if (IsOfflineAllowed() == false || wasDisconnected)
                            {
                                WhenConnectedSyncDateTime();
                                wasDisconnected = false;
                            }
                            connectionNotValidCounter = 0;
                            SetOfflineAllowed(true);
                            SetExpiryRaised(false);
                            timeConnectionIsValid = DateTime.Now;
                            // Not forced, so the stamp reaches the database only once
                            // timeoutPending exceeds checkTimeout.
                            SaveTimeStamp(TimeStampKind.LAST_COMMUN, timeConnectionIsValid, false);
                        }
                        // Runs on every pass, even right after a successful ping, so a stale time
                        // from an earlier failure can still expire the window before sending.
                        CheckOfflineElapsed(timeConnectionIsValid);
                        if (IsOfflineAllowed())
                        {
                            SendPendingMessages();
                        }
                        // A limit of -1 uses 1440 minutes for the purge window. A limit of 60
                        // gives a 70-minute window.
                        long offLineExpiredTimeInMinutes = GetOfflineMinutes() != -1? GetOfflineMinutes()
                            :
                            1440;
                        totalTimeConnectionIsExpired = TimeSpan.FromMinutes(offLineExpiredTimeInMinutes + 10);
                        SaveTimeStamp(TimeStampKind.SEND_MSG, DateTime.Now, false);
                    }


                    // Runs whether or not the branch above was taken. With the default 1000 ms
                    // interval, 300 good passes take about five minutes plus ping time.
                    if (connectionIsValid)
                    {
                        deadLockCounter++;
                        if (!String.IsNullOrEmpty(GetLicenseId()))
                        {
                            if (IsSyncAllowed() || deadLockCounter > checkInterrupted)
                            {
                                TheLogger.LogWriteLine("Offline Expire Time executed");
                                deadLockCounter = 0;
                                offlineExpireTimeOp = new OfflineExpireTimeOp();
                                offlineExpireTimeOp.SetLicenseId(GetLicenseId());
                                Tag t = new Tag();
                                offlineExpireTimeOp.executeOnLine(ref t);
                            }
                        }
                    }


                }
                catch (Exception)
                {
                }
            }
            // The sleep also runs while the queue is drained, so the loop keeps checking for Stop.
            Thread.Sleep(GetLoopInterval());
        }
        // Store last date time communication before exit
        try
        {
            // Both stamps are forced to the database so the next start sees when this one stopped.
            SaveTimeStamp(TimeStampKind.SEND_MSG, DateTime.Now, true);
            SaveTimeStamp(TimeStampKind.LAST_COMMUN, timeConnectionIsValid, true);
        }
        catch (Exception)
        {

        }
    }

    /// <summary>
    /// Enables sync, then sets the system clock only when time sync is enabled and the cache either
    /// reports no license change or reports a correlation change. Otherwise it logs the three
    /// values.
    /// </summary>
    private void WhenConnectedSyncDateTime()
    {
        SetSyncAllowed(true);
        if (!ValidationCache.IsMachineLicenseOperatorConsumableChanged() ||
            ValidationCache.ConsumableAndLicenseMachineCorrelationChanged())
        {
            if (AppState.GetInstance().IsTimeSyncEnabled())
            {
                SystemTimeRefresher.SyncDateTime();
                return;
            }
        }
        TheLogger.LogWriteLine(String.Format("not syncro: {0} || {1} || {2}", ValidationCache.IsMachineLicenseOperatorConsumableChanged(), ValidationCache.ConsumableAndLicenseMachineCorrelationChanged(), AppState.GetInstance().IsTimeSyncEnabled()));
    }

    /// <summary>
    /// Uses the default timeout of Ping.Send. Only PingException is caught; any other exception
    /// reaches the caller, where the thread loop swallows it.
    /// </summary>
    public Boolean Ping(String host)
    {
        Boolean ret = false;
        System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
        try
        {
            PingReply pingresult = ping.Send(host);
            ret = pingresult.Status == IPStatus.Success;
        }
        catch (PingException)
        {
        }
        return ret;
    }

    #endregion

    #region Private Methods
    /// <summary>
    /// The first call creates the context, and EnsureCreated builds the schema when the database
    /// has none. Every later call returns that same object.
    /// </summary>
    private ValidationDbContext GetOperationsDB()
    {
        lock (this.locker_db)
        {
            if (context == null) {
                context = new Dictionary<int, ValidationDbContext>();
            }
            ValidationDbContext ret = null;
            int thread = 1;
            if (context.ContainsKey(thread))
            {
                 ret = context[thread];
            }
            else
            {
                ret = new ValidationDbContext();
                ret.Database.EnsureCreated();
                context.Add(thread, ret);
            }

            return ret;
        }
    }


    /// <summary>
    /// Done operations older than the purge window are deleted first, except CheckLicense entries,
    /// which HasOperationFor still needs. Pending operations are then replayed oldest first with
    /// one shared Tag, and each is marked done only if retCodeIsOk accepts its result. A failure or
    /// exception keeps it pending for the next pass. All results are saved together.
    /// </summary>
    private void SendPendingMessages()
    {
        lock (this.locker_db)
        {
            ValidationDbContext context = GetOperationsDB();
            // Example: with a 1450-minute window, done operations older than 24 hours 10 minutes
            // are removed.
            DateTime limit = DateTime.Now - totalTimeConnectionIsExpired;
            IQueryable<Operation> oldOperations = context.Set<Operation>().Where(o => o.done && o.timeStamp < limit && o.className != "Telrotia.Validation.CheckLicense");
            if (oldOperations.Count() > 0)
            {
                // if there are some message that are done and has a too old date purge them
                foreach (Operation op in oldOperations)
                {
                    context.Set<Operation>().Remove(op);
                }
                context.SaveChanges();
            }

            Tag t = new Tag();
            IQueryable<Operation> operations = context.Set<Operation>().Where(o => !o.done).OrderBy(o => o.timeStamp);
            if (operations.Count() > 0)
            {
                foreach (Operation operation in operations)
                {
                    try
                    {
                        String d = operation.data;
                        String cName = operation.className;
                        TagValidationOperation tagValidationOperation = TagValidationOperationFactory.Factory.createClass(cName, d);
                        TagException.ErrorCode errorCode = tagValidationOperation.executeOnLine(ref t);
                        Boolean retCodeOk = tagValidationOperation.retCodeIsOk(errorCode);
                        operation.done = retCodeOk;
                    }
                    catch (Exception)
                    {
                        operation.done = false;
                    }
                }
                context.SaveChanges();
                // The material list is refreshed only after at least one pending operation was
                // replayed and a license id is set.
                if (!String.IsNullOrEmpty(OfflineTracker.GetInstance().GetLicenseId()))
                {
                    UpdateMaterialList s = new UpdateMaterialList();
                    s.remoteLicenseID = OfflineTracker.GetInstance().GetLicenseId();
                    s.executeOnLine(ref t);
                }
            }
        }
    }

    /// <summary>
    /// Substring match on the serialized data of any CheckLicense entry, done or pending.
    /// </summary>
    public Boolean HasOperationFor(String licenseCode)
    {
        Boolean ret = false;
        lock (this.locker_db)
        {
            ValidationDbContext context = GetOperationsDB();

            if (context.Set<Operation>().Count(o => o.className == "Telrotia.Validation.CheckLicense" &&
                                                              o.data.Contains(licenseCode)) > 0)
            {
                ret = true;
            }
        }
        return ret;
    }

    /// <summary>
    /// Inserts once per id; later calls with the same id are ignored. Null arrays are stored as
    /// empty strings, and LoadConsumables turns these back into null.
    /// </summary>
    internal void AddConsumable(String id, Byte[] udiData, Byte[] format, Byte[] rawData, String encryptionKey)
    {
        lock (this.locker_db)
        {
            ValidationDbContext context = GetOperationsDB();
            if (context.Set<Telrotia.Validation.DB.Consumable>().Count(c => c.Id == id) == 0)
            {
                String udiDataText = udiData != null ? Convert.ToBase64String(udiData) : String.Empty;
                String formatText = format != null ? Convert.ToBase64String(format) : String.Empty;
                String rawDataText = rawData != null ? Convert.ToBase64String(rawData) : String.Empty;
                context.Set<Telrotia.Validation.DB.Consumable>().Add(new Telrotia.Validation.DB.Consumable { Id = id, udiData = udiDataText, format = formatText, rawData = rawDataText, encryptionKey = encryptionKey });
                context.SaveChanges();
            }
        }
    }

    /// <summary>
    /// Acts only when exactly one row matches the tag id. The tag is re-encoded with that row's
    /// stored key.
    /// </summary>
    internal void UpdateConsumable(TagData tag)
    {
        lock (this.locker_db)
        {
            ValidationDbContext context = GetOperationsDB();
            IQueryable<Telrotia.Validation.DB.Consumable> result = context.Set<Telrotia.Validation.DB.Consumable>().Where(c => c.Id == tag.IdString);
            if (result.Count() == 1)
            {
                Telrotia.Validation.DB.Consumable consumable = result.First();
                if (consumable != null)
                {
                    int id = 0;
                    Byte[] rawData = tag.ToRawData(consumable.encryptionKey, true, out id);
                    consumable.rawData = rawData != null ? Convert.ToBase64String(rawData) : String.Empty;
                    context.SaveChanges();
                }
            }
        }
    }

    /// <summary>
    /// On first use a row with -1 is created, so offline mode starts off. Otherwise the stored
    /// value is applied, which also sets the override and offline mode.
    /// </summary>
    internal void LoadOfflineData()
    {
        lock (this.locker_db)
        {
            ValidationDbContext context = GetOperationsDB();
            if (context.Set<OfflineData>().Count() == 0)
            {
                context.Set<OfflineData>().Add(new OfflineData() { minutesOffline = -1 });
                context.SaveChanges();
                SetOfflineMinutes(-1);
            }
            else if (context.Set<OfflineData>().Count() > 0)
            {
                OfflineData offlineData = context.Set<OfflineData>().First();
                if (offlineData != null)
                {
                    SetOfflineMinutes(offlineData.minutesOffline);
                }
            }
        }
    }

    /// <summary>
    /// A missing row returns 0, and callers that compare with zero or more treat this as offline
    /// mode on.
    /// </summary>
    private long GetOfflineMinutesFromDatabase()
    {
        lock (this.locker_db)
        {
            ValidationDbContext context = GetOperationsDB();
            if (context.Set<OfflineData>().Count() > 0)
            {
                OfflineData offlineData = context.Set<OfflineData>().First();
                if (offlineData != null)
                {
                    return offlineData.minutesOffline;
                }
            }
        }
        return 0;
    }

    private void SetOfflineMinutesDelayDataBase(long minutes)
    {
        lock (this.locker_db)
        {
            ValidationDbContext context = GetOperationsDB();
            if (context.Set<OfflineData>().Count() > 0)
            {
                OfflineData offlineData = context.Set<OfflineData>().First();
                if (offlineData != null)
                {
                    offlineData.minutesOffline = minutes;
                    context.SaveChanges();
                }
            }
        }
    }

    /// <summary>
    /// Minutes are floored. Example: last communication at 10:00 and now 11:30:40 gives 90, which
    /// exceeds a 60-minute limit while offline mode is on, so expiry is raised and offline work is
    /// withdrawn. This method never clears the flag; it only returns its current value.
    /// </summary>
    internal Boolean CheckOfflineElapsed(DateTime timeConnectionIsValid)
    {
        int timeout = (int) Math.Floor((DateTime.Now - timeConnectionIsValid).TotalMinutes);
        if (timeout > GetOfflineMinutes() && IsOffline())
        {
            SetExpiryRaised(true);
            SetOfflineAllowed(false);
        }
        return IsExpiryRaised();
    }

    /// <summary>
    /// Expects exactly two rows. A LAST_COMMUN row restores the last communication time and
    /// rechecks the window. A SEND_MSG row later than now means the clock moved back since it was
    /// saved, which raises expiry and queues an anomaly.
    /// </summary>
    internal void InitTimeStamps()
    {
        lock (this.locker_db)
        {
            ValidationDbContext context = GetOperationsDB();
            if (context.Set<TimeStamp>().Count() == 2)
            {
                DbSet<TimeStamp> stamps = context.Set<TimeStamp>();
                foreach (TimeStamp stamp in stamps)
                {
                    if (stamp.type == (int)TimeStampKind.LAST_COMMUN)
                    {
                        timeConnectionIsValid = stamp.lastTime;
                        CheckOfflineElapsed(timeConnectionIsValid);
                    }

                    if (stamp.type == (int)TimeStampKind.SEND_MSG && stamp.lastTime > DateTime.Now)
                    {
                        SetExpiryRaised(true);
                        RaiseAnomaly(SendAnomalyMessage.AnomalyKind._02_PowerOffClockBack,
                                       String.Format("{0} Milliseconds elapsed", (stamp.lastTime - DateTime.Now).TotalMilliseconds));
                    }
                }
            }
            else
            {
                // Any other row count, including zero, adds two new rows. The last communication
                // is placed the full limit in the past, so with 60 minutes the device stays
                // allowed only until the next whole minute passes. A limit of -1 places it one
                // minute ahead.
                DateTime tim = DateTime.Now - TimeSpan.FromMinutes(GetOfflineMinutes());
                context.Set<TimeStamp>().Add(new TimeStamp() { lastTime = tim, type = (int)TimeStampKind.LAST_COMMUN });
                context.Set<TimeStamp>().Add(new TimeStamp() { lastTime = DateTime.Now, type = (int)TimeStampKind.SEND_MSG });
                context.SaveChanges();
            }
        }
    }

    /// <summary>
    /// Overwrites every row of the given kind. Before a SEND_MSG row is overwritten, a stored time
    /// in the future while offline work is disallowed raises expiry and a clock-back anomaly.
    /// Unsaved edits stay tracked on the shared context, so any later SaveChanges from another
    /// method also writes them.
    /// </summary>
    internal void SaveTimeStamp(TimeStampKind type, DateTime time, Boolean forceSync)
    {
        lock (this.locker_db)
        {
            ValidationDbContext context = GetOperationsDB();
            DbSet<TimeStamp> timeStamps = context.Set<TimeStamp>();
            IQueryable<TimeStamp> lastTimeStampComms = timeStamps.Where(t => t.type == (int)type);
            foreach (TimeStamp u in lastTimeStampComms)
            {
                if ((u.lastTime > DateTime.Now) && (type == TimeStampKind.SEND_MSG) && !IsOfflineAllowed())
                {
                    TimeSpan elapsed = DateTime.Now - u.lastTime;
                    SetExpiryRaised(true);
                    RaiseAnomaly(SendAnomalyMessage.AnomalyKind._02_PowerOffClockBack,
                                   String.Format("{0} Milliseconds elapsed", elapsed.TotalMilliseconds));
                }
                u.lastTime = time;
            }

            if (forceSync || timeoutPending.TotalSeconds > checkTimeout)
            {
                context.SaveChanges();
                timeoutPending = TimeSpan.FromSeconds(0);
            }
        }
    }

    /// <summary>
    /// Rebuilds TagData entries from the stored consumables. A row whose Base64 text fails to
    /// decode is skipped, and the rows after it still load.
    /// </summary>
    internal void LoadConsumables()
    {
        lock (this.locker_db)
        {
            ValidationDbContext context = GetOperationsDB();

            DbSet<Telrotia.Validation.DB.Consumable> db = context.Set<Telrotia.Validation.DB.Consumable>();
            foreach (Telrotia.Validation.DB.Consumable consumable in db)
            {
                try
                {
                    Byte[] udiData = Convert.FromBase64String(consumable.udiData);
                    Byte[] format = Convert.FromBase64String(consumable.format);
                    Byte[] rawData = Convert.FromBase64String(consumable.rawData);
                    // Arrays under 4 bytes become null, so the empty strings stored for null
                    // arrays load back as null.
                    if (udiData.Length < 4)
                    {
                        udiData = null;
                    }
                    if (format.Length < 4)
                    {
                        format = null;
                    }
                    if (rawData.Length < 4)
                    {
                        rawData = null;
                    }
                    TagData.AddTag(consumable.Id, udiData, format, rawData, consumable.encryptionKey);
                }
                catch (Exception)
                {

                }
            }
        }
        return;
    }

    internal int CountMaterials()
    {
        lock (this.locker_db)
        {
            int ret = 0;
            ValidationDbContext context = GetOperationsDB();

            ret = context.Set<Telrotia.Validation.DB.Material>().Count();
            return ret;
        }
    }


    internal int CountConsumableTypes()
    {
        lock (this.locker_db)
        {
            int ret = 0;
            ValidationDbContext context = GetOperationsDB();

            ret = context.Set<Telrotia.Validation.DB.ConsumableType>().Count();
            return ret;
        }
    }

    /// <summary>
    /// The contexts are disposed but stay in the dictionary, so GetOperationsDB afterwards still
    /// returns the disposed object.
    /// </summary>
    public void DisposeDatabases()
    {
        lock (this.locker_db)
        {
            foreach (ValidationDbContext operationsDB in context.Values)
            {
                operationsDB.Dispose();
            }
        }
    }

    public void Dispose()
    {
        DisposeDatabases();
    }
    #endregion

    #region  Get/Set methods
    private Boolean IsSyncAllowed()
    {
        lock (this.locker)
        {
            return syncAllowed;
        }
    }

    public void SetSyncAllowed(Boolean c)
    {
        lock (this.locker)
        {
            syncAllowed = c;
        }
    }

    public String GetLicenseId()
    {
        return operatorLicenseId;
    }

    /// <summary>
    /// Only the first call switches sync on; later calls just replace the id.
    /// </summary>
    internal void SetLicenseId(String licenseId)
    {
        if (firstLicenseId)
        {
            SetSyncAllowed(true);
            firstLicenseId = false;
        }
        operatorLicenseId = licenseId;
    }

    public String GetServerUrl()
    {
        return serverUrl;
    }

    public void SetServerUrl(String url)
    {
        serverUrl = url;
    }
    #endregion

    #region Consumable Type and material update
    /// <summary>
    /// Replaces the cached array with one sized to the current row count, then copies the rows in
    /// the order they are read.
    /// </summary>
    internal void LoadConsumableTypesCache()
    {
        lock (this.locker_db)
        {
            if (ValidationCache.ConsumableTypes == null || ValidationCache.ConsumableTypes.Count() != CountConsumableTypes())
            {
                ValidationCache.ConsumableTypes = new Telrotia.Validation.ConsumableType[CountConsumableTypes()];
            }
            ValidationDbContext context = GetOperationsDB();
            int ncons = context.Set<Telrotia.Validation.DB.ConsumableType>().Count();
            ValidationCache.ConsumableTypes = new Telrotia.Validation.ConsumableType[ncons];
            int i = 0;
            foreach (Telrotia.Validation.DB.ConsumableType data in context.Set<Telrotia.Validation.DB.ConsumableType>())
            {
                ValidationCache.ConsumableTypes[i].modelId = data.modelId;
                ValidationCache.ConsumableTypes[i].modelName = data.modelName;
                ValidationCache.ConsumableTypes[i].modelType = data.modelType;
                ValidationCache.ConsumableTypes[i].materialName = data.materialName;
                i++;
            }
        }
        return;
    }

    /// <summary>
    /// Upsert keyed on modelId: a new row is added when none matches, otherwise the first match is
    /// updated in place.
    /// </summary>
    internal void SaveConsumableType(Telrotia.Validation.ConsumableType data)
    {
        lock (this.locker_db)
        {
            ValidationDbContext context = GetOperationsDB();
            IQueryable<Telrotia.Validation.DB.ConsumableType> result = context.Set<Telrotia.Validation.DB.ConsumableType>().Where(a => a.modelId == data.modelId);
            if (result.Count() == 0)
            {
                context.Set<Telrotia.Validation.DB.ConsumableType>().Add(new Telrotia.Validation.DB.ConsumableType { modelId = data.modelId, materialName = data.materialName, modelName = data.modelName, modelType = data.modelType });
            }
            else
            {
                Telrotia.Validation.DB.ConsumableType consumableType = result.First();
                if (consumableType != null)
                {
                    consumableType.modelId = data.modelId;
                    consumableType.modelName = data.modelName;
                    consumableType.modelType = data.modelType;
                    consumableType.materialName = data.materialName;
                }
            }
            context.SaveChanges();
        }
    }

    /// <summary>
    /// True if any row with this id has both quantities at or above the request. Example: a row
    /// holding (5, 2) satisfies (4, 2) but not (4, 3). An unknown id gives false.
    /// </summary>
    public bool HasEnoughMaterial(String materialId, float materialResidual1, float materialResidual2)
    {
        bool ret = false;
        lock (this.locker_db)
        {
            ValidationDbContext context = GetOperationsDB();
            IQueryable<Telrotia.Validation.DB.Material> result = context.Set<Telrotia.Validation.DB.Material>().Where(a => a.MaterialId == materialId );
            if (result.Count() > 0)
            {
                foreach(Telrotia.Validation.DB.Material mat in result)
                {
                    if (mat.RemainingQuantity1 >= materialResidual1 && mat.RemainingQuantity2 >= materialResidual2)
                    {
                        ret = true;
                        break;
                    }
                }
            }
        }
        return ret;
    }

    /// <summary>
    /// Same rebuild as the consumable-type cache: sized to the row count and filled in read order.
    /// </summary>
    internal void LoadMaterialsCache()
    {
        lock (this.locker_db)
        {
            if (ValidationCache.Materials == null || ValidationCache.Materials.Count() != CountMaterials())
            {
                ValidationCache.Materials = new Telrotia.Validation.Material[CountMaterials()];
            }
            ValidationDbContext context = GetOperationsDB();
            int nmat = context.Set<Telrotia.Validation.DB.Material>().Count();
            ValidationCache.Materials = new Telrotia.Validation.Material[nmat];
            int i = 0;
            foreach (Telrotia.Validation.DB.Material data in context.Set<Telrotia.Validation.DB.Material>())
            {
                ValidationCache.Materials[i].MaterialId = data.MaterialId;
                ValidationCache.Materials[i].RemainingQuantity1 = data.RemainingQuantity1;
                ValidationCache.Materials[i].RemainingQuantity2 = data.RemainingQuantity2;
                i++;
            }
        }
        return;
    }

    /// <summary>
    /// Adds the tag's amounts to the stored quantities without clamping negatives.
    /// </summary>
    internal void ApplyTagMaterials(TagData data, Boolean saveChanges)
    {
        UpsertMaterial(data.MaterialId, data.CurrentMaterial1, data.CurrentMaterial2, saveChanges, true, false);
    }

    internal void ApplyMaterial(Telrotia.Validation.Material data, Boolean saveChanges, Boolean increment, Boolean forceSubstractMaterial)
    {
        UpsertMaterial(data.MaterialId, data.RemainingQuantity1, data.RemainingQuantity2, saveChanges, increment, forceSubstractMaterial);
    }

    /// <summary>
    /// A null or empty id is ignored. A new row takes the given values as they are, whatever the
    /// flags. With increment the values are added, and with forceSubstractMaterial any negative
    /// stored quantity is first raised to 0, so stored -3 plus 5 gives 5 rather than 2. Without
    /// increment the values overwrite the stored ones. When saveChanges is false, the edit waits
    /// for the next SaveChanges on the shared context.
    /// </summary>
    internal void UpsertMaterial(String materialId, float inRemainingQuantity1, float inRemainingQuantity2, Boolean saveChanges, Boolean increment, Boolean forceSubstractMaterial)
    {
        if (String.IsNullOrEmpty(materialId))
        {
            return;
        }
        lock (this.locker_db)
        {
            ValidationDbContext context = GetOperationsDB();
            IQueryable<Telrotia.Validation.DB.Material> result = context.Set<Telrotia.Validation.DB.Material>().Where(a => a.MaterialId == materialId);
            if (result.Count() == 0)
            {
                context.Set<Telrotia.Validation.DB.Material>().Add(new Telrotia.Validation.DB.Material { MaterialId = materialId, RemainingQuantity1 = inRemainingQuantity1, RemainingQuantity2 = inRemainingQuantity2 });
            }
            else
            {
                Telrotia.Validation.DB.Material material = result.First();
                if (material != null)
                {
                    if (increment)
                    {
                        if (forceSubstractMaterial)
                        {
                            material.RemainingQuantity1 = material.RemainingQuantity1 < 0 ? 0 : material.RemainingQuantity1;
                            material.RemainingQuantity2 = material.RemainingQuantity2 < 0 ? 0 : material.RemainingQuantity2;
                        }
                        material.RemainingQuantity1 += inRemainingQuantity1;
                        material.RemainingQuantity2 += inRemainingQuantity2;
                    }
                    else
                    {
                        material.RemainingQuantity1 = inRemainingQuantity1;
                        material.RemainingQuantity2 = inRemainingQuantity2;
                    }
                }
            }
            if (saveChanges)
            {
                context.SaveChanges();
            }
        }
    }

    /// <summary>
    /// Zeroes every material; saving follows the same rule as UpsertMaterial.
    /// </summary>
    internal void ResetMaterials(Boolean saveChanges)
    {
        lock (this.locker_db)
        {
            ValidationDbContext context = GetOperationsDB();
            DbSet<Telrotia.Validation.DB.Material> result = context.Set<Telrotia.Validation.DB.Material>();
            foreach (Telrotia.Validation.DB.Material material in result)
            {
                material.RemainingQuantity1 = 0;
                material.RemainingQuantity2 = 0;
            }
            if (saveChanges)
            {
                context.SaveChanges();
            }
        }
    }
    #endregion

    #region Database management
    /// <summary>
    /// Appends an Operation row unless a matching pending one already exists. The checks use
    /// substring matches on the class name.
    /// </summary>
    internal void RecordOperation(TagValidationOperation tagValidationOperation, String className, String data, Boolean done)
    {
        lock (this.locker_db)
        {
            ValidationDbContext context = GetOperationsDB();
            if (className.Contains("UpdatePrint"))
            {
                // While any UpdatePrint-like operation is pending, a new one is dropped rather
                // than queued, and lastUpdatePrint stays unchanged.
                if (context.Set<Operation>().Count(o => !o.done && o.className.Contains("UpdatePrint")) > 0)
                {
                    return;
                }
            }

            if (className.Contains("ValidateUse"))
            {
                if (context.Set<Operation>().Count(o => !o.done && o.className.Contains("ValidateUse")) > 0)
                {
                    // one pending validate is already enough
                    return;
                }
            }
            Boolean exists = false;
            if (className == typeof(UpdatePrint).FullName && className == lastUpdatePrint)
            {
                var operations = context.Set<Operation>().Where(o => !o.done && o.className.Contains(className)).OrderBy(t => t.timeStamp);
                if (operations.Count() >0)
                {
                    Operation op = operations.Last();
                    if (op != null)
                    {
                        exists = true;
                        UpdatePrint dataFromDB = (UpdatePrint)TagValidationOperationFactory.Factory.createClass(className, op.data);
                        UpdatePrint dataIn = (UpdatePrint)tagValidationOperation;
                        dataFromDB.usedQuantity1 += dataIn.usedQuantity1;
                        dataFromDB.usedQuantity2 += dataIn.usedQuantity2;
                        op.data = dataFromDB.serialize();
                        op.timeStamp = DateTime.Now;
                    }
                }
            }
            // The row keeps the caller's done flag; anomaly messages are recorded as not done so
            // the thread sends them.
            if (!exists)
            {
                context.Set<Operation>().Add(new Operation { className = className, data = data, timeStamp = DateTime.Now, done = done });
            }
            context.SaveChanges();
            // Updated only when a row was stored or merged, because the early returns above skip
            // this line.
            lastUpdatePrint = className;
        }
    }
    #endregion
}

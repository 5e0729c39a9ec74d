/*
 * Stores trees of CacheItemBase objects in a SQLite file. Writes flatten a tree, register new type
 * names, give each item, field and binary field the next free id, and store fields with their
 * q-grams before storing the parent-child edges. Reads walk ItemTree_tbl from each root into a
 * dictionary of items, then attach fields and binary fields in bulk. Search ranks fields by shared
 * q-grams, and the Query methods match stored text with LIKE. Each operation opens its own
 * connection, and all of them coordinate through one recursive ReaderWriterLockSlim per instance
 * plus a static event that can hold writers.
 */
using LanbeLio.OfficeFormulas.ContentCache.Gram;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;

namespace LanbeLio.OfficeFormulas.ContentCache
{
    /// <summary>
    /// ContentCache is a client-side item cache.
    /// 
    /// At a high level it takes in Items, writes them out to a database, and when given
    /// ids, types (with a flag as to get children).... it can query the database in
    /// a specific way to return those queried types from that database.
    ///
    /// It's queryable on what it stores, using SQL as its query system.
    /// </summary>
    public partial class ContentCache : IEnumerable<CacheItemBase>, ICollection<CacheItemBase>
    {
        /// <summary>
        /// Pauses processing indefinitely, until resume is called.
        /// This is important in testing heavy-write and heavy-read operations, not
        /// necessarily a feature we need to expose but without it we can't seriously
        /// stress test the cache.
        /// </summary>
        /// <remarks>
        /// Use at your own risk, make sure you actually resume this.
        /// </remarks>
        private static ManualResetEvent _processingEvent = new ManualResetEvent(true);
        /// <summary>
        /// Blocks the calling thread while Pause has reset the event, and returns at once
        /// otherwise. Because the event is static, a Pause on any instance stalls the writers of
        /// every instance. Add calls this while holding the upgradeable lock, so a paused Add also
        /// keeps its instance's other upgradeable and write callers waiting.
        /// </summary>
        protected static void PauseIfNecessary()
        {
            _processingEvent.WaitOne();
        }

        /// <summary>
        /// Resets the shared event, so the next writer to reach PauseIfNecessary waits until Resume
        /// is called. Readers do not call PauseIfNecessary.
        /// </summary>
        public static void Pause()
        {
            _processingEvent.Reset();
        }

        /// <summary>
        /// Sets the shared event, which releases at once every thread waiting in PauseIfNecessary.
        /// </summary>
        public static void Resume()
        {
            _processingEvent.Set();
        }

        /// <summary>
        /// CreateSchema records this version in a new database, and TryUpgradeSchema writes it
        /// after upgrading a 1.0 file. Both format it into the SQL text.
        /// </summary>
        public static string SchemaVersion = "2.0";

        private static string s_sqlCeDependencyErrorMessage = null;

        /// <summary>
        /// Path of the database file, used in the connection string and directly by File.Exists and
        /// File.Delete; those two resolve a relative path against the process's current directory.
        /// </summary>
        private string _dataPath = "data.sdf";
        /// <summary>
        /// This one lock guards both database access and TypeCache for the instance.
        /// SupportsRecursion lets a method that holds it call others that take it again, as when
        /// Last calls Get, or ModifyIndividualItem calls Get and PrepareNewTypes. A thread holding
        /// only the read lock cannot take the write lock. Methods that may need the write lock
        /// later, for temporary tables, type registration or inserts, therefore start in
        /// upgradeable mode, which only one thread can hold at a time.
        /// </summary>
        private ReaderWriterLockSlim _cacheLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Two-way map between Type_tbl ids and type names. TypeCache[name] gives the short id
        /// written to Item_tbl.typeId, and TypeCache[id] gives the name passed to
        /// ReflectionCache.GetNewObject when rows are read back. It is filled from Type_tbl when
        /// empty, extended by AddTypes and replaced by Clear. Purge, Initialize and changes to
        /// DataPath leave it unchanged.
        /// </summary>
        public BiDictionary<short, string> TypeCache = new BiDictionary<short, string>();

        /// <summary>
        /// Constructs a cache object with a default data path of "data.sdf".
        /// </summary>
        public ContentCache()
        {
        }

        /// <summary>
        /// Constructs a cache object with a local file path for the database.
        /// </summary>
        /// <param name="dataPath"></param>
        public ContentCache(string dataPath)
            : this()
        {
            _dataPath = dataPath;
        }

        /// <summary>
        /// Changing the path sends later calls to another file, while TypeCache keeps the ids it
        /// loaded from the previous one.
        /// </summary>
        public string DataPath
        {
            get { return _dataPath; }
            set { _dataPath = value; }
        }

        private string ConnectionString
        {
            // For the default path this yields "Datasource=data.sdf;". Each operation makes a new
            // connection from it.
            get { return string.Format("Datasource={0};", _dataPath); }
        }

        /// <summary>
        /// Returns the stored schema version for this cache.
        /// </summary>
        public string SchemaVersionStored
        {
            // Reads the single version row through ExecuteScalar. If the row is missing, the
            // result is null and ToString throws a NullReferenceException; a missing table raises
            // a SQLiteException from the query.
            get
            {
                _cacheLock.EnterReadLock();
                try
                {
                    using (var sqlConn = new SQLiteConnection(ConnectionString))
                    {
                        sqlConn.Open();

                        using (var sqlCmd = new SQLiteCommand())
                        {
                            sqlCmd.Connection = sqlConn;
                            sqlCmd.CommandType = CommandType.Text;
                            sqlCmd.CommandText = string.Format("select {1} from {0};",
                                    Schema.SchemaVersion_tbl.Name, Schema.SchemaVersion_tbl.Columns.Version);

                            var result = sqlCmd.ExecuteScalar();
                            return result.ToString();
                        }
                    }
                }
                finally
                {
                    _cacheLock.ExitReadLock();
                }
            }
        }


        /// <summary>
        /// Returns a long value representing the amount of items stored within this cache.
        /// </summary>
        /// <returns>Count of items in the database.</returns>
        public long ItemCount
        {
            // Counts Item_tbl rows under the read lock. The scalar is unboxed as long, the type
            // the count arrives as, because unboxing to any other type throws.
            get
            {
                _cacheLock.EnterReadLock();
                try
                {
                    using (var sqlConn = new SQLiteConnection(ConnectionString))
                    {
                        sqlConn.Open();

                        using (var sqlCmd = new SQLiteCommand())
                        {
                            sqlCmd.Connection = sqlConn;
                            sqlCmd.CommandType = CommandType.Text;
                            sqlCmd.CommandText = string.Format("select count(*) from {0};",
                                    Schema.Item_tbl.Name);

                            var result = sqlCmd.ExecuteScalar();
                            return (long)result;
                        }
                    }
                }
                finally
                {
                    _cacheLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Returns a long value representing the amount of item fields stored within this cache.
        /// </summary>
        /// <returns>Count of item fields in the database.</returns>
        public long ItemFieldCount
        {
            // The column is declared not null, so counting itemFieldId gives the same number as
            // count(*).
            get
            {
                _cacheLock.EnterReadLock();
                try
                {
                    using (var sqlConn = new SQLiteConnection(ConnectionString))
                    {
                        sqlConn.Open();

                        using (var sqlCmd = new SQLiteCommand())
                        {
                            sqlCmd.Connection = sqlConn;
                            sqlCmd.CommandType = CommandType.Text;
                            sqlCmd.CommandText = string.Format("select count(itemFieldId) from {0};",
                                    Schema.ItemField_tbl.Name);

                            var result = sqlCmd.ExecuteScalar();
                            return (long)result;
                        }
                    }
                }
                finally
                {
                    _cacheLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Counts stored gram rows, which grow with the amount of searchable text rather than with
        /// the number of fields.
        /// </summary>
        public long ItemFieldQGramCount
        {
            get
            {
                _cacheLock.EnterReadLock();
                try
                {
                    using (var sqlConn = new SQLiteConnection(ConnectionString))
                    {
                        sqlConn.Open();

                        using (var sqlCmd = new SQLiteCommand())
                        {
                            sqlCmd.Connection = sqlConn;
                            sqlCmd.CommandType = CommandType.Text;
                            sqlCmd.CommandText = string.Format("select count(*) from {0};",
                                    Schema.Search_Field_QGram_tbl.Name);

                            var result = sqlCmd.ExecuteScalar();
                            return (long)result;
                        }
                    }
                }
                finally
                {
                    _cacheLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Gives positional access in ascending itemId order, counting from zero: with stored ids
        /// 5, 7 and 9, index 1 maps to id 7. For an index past the end GetNthItemId returns the
        /// last id, so this[10] on that table gives the item with id 9.
        /// </summary>
        public CacheItemBase this[int nThItem]
        {
            get
            {
                // Loads the item with its children and binary contents through Get's defaults. On
                // an empty table the id is 0, and Get returns null.
                return Get(GetNthItemId(nThItem));
            }
            // The assigned item takes the id of the item at that position and is written back
            // through Modify.
            set
            {
                // On an empty table GetNthItemId gives 0, and Modify returns without writing
                // anything for an id of 0.
                value.ItemId = GetNthItemId(nThItem);
                Modify(value);
            }
        }


        /// <summary>
        /// Returns true if the database has been initalized properly.  You must initalize
        /// a database after instantiating this object for it to be queryable.
        /// </summary>
        /// <see cref="Initialize"/>
        public bool IsInitialized
        {
            // True only if the file existed before the check and both a connection and a
            // transaction on it could be opened. fileExists is read before opening, because
            // opening a SQLite connection to a missing path can create an empty file there that
            // would then count as present. No lock is taken.
            get
            {
                bool fileExists = File.Exists(_dataPath);

                try
                {
                    using (var sqlConn = new SQLiteConnection(ConnectionString))
                    {
                        sqlConn.Open();

                        // Opening alone does not show that the file can be used. Any exception
                        // from opening or from this transaction makes the property false.
                        using (var transac = sqlConn.BeginTransaction())
                        {
                            transac.Rollback();
                        }
                    }
                }
                catch
                {
                    // It should mean that the file does not exist.
                    return false;
                }

                return fileExists;
            }
        }






        #region Core Item Management

        /// <summary>
        /// Loads TypeCache from Type_tbl through its own connection and committed transaction, but
        /// only when TypeCache is empty and the calling thread does not hold the write lock.
        /// Callers that later take the read lock call this first, because the overload below takes
        /// the write lock and a thread holding the read lock cannot. Once any type is loaded, names
        /// that another instance or process adds to Type_tbl are not read again.
        /// </summary>
        private void FillTypeCache()
        {
            // On write-locked paths, such as Get called from ModifyIndividualItem, this returns at
            // once. Those callers depend on TypeCache already holding the types they need.
            if (!_cacheLock.IsWriteLockHeld && TypeCache.Count == 0)
            {
                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var transac = sqlConn.BeginTransaction())
                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = sqlConn;

                        FillTypeCache(sqlCmd);
                        transac.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Fills TypeCache through the caller's command, so it runs inside that command's
        /// connection and transaction. The first Count check avoids taking the write lock when the
        /// map is already filled. The second check, inside the lock, stops two threads from both
        /// loading the same ids.
        /// </summary>
        private void FillTypeCache(SQLiteCommand cmd)
        {
            if (TypeCache.Count == 0)
            {
                _cacheLock.EnterWriteLock();
                try
                {
                    // Make sure another thread didn't win the race and fill the type info already.
                    if (TypeCache.Count == 0)
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = string.Format("select * from {0}", Schema.Type_tbl.Name);

                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Columns are located by name, so the column order of Type_tbl
                                // does not matter here.
                                var typeId = reader.GetInt16(reader.GetOrdinal(Schema.Type_tbl.Columns.TypeId));
                                var typeName = reader.GetString(reader.GetOrdinal(Schema.Type_tbl.Columns.TypeName));
                                // A row (3, name) makes TypeCache[3] give that name and
                                // TypeCache[name] give 3.
                                TypeCache.Add(typeId, typeName);
                            }
                        }
                    }
                }
                finally
                {
                    _cacheLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Registers new type names over a connection of its own, and commits before returning.
        /// ModifyIndividualItem relies on this so that the names are stored before its own
        /// transaction begins.
        /// </summary>
        private void PrepareNewTypes(IEnumerable<CacheItemBase> allItems)
        {
            using (var sqlConn = new SQLiteConnection(ConnectionString))
            {
                sqlConn.Open();

                using (var transac = sqlConn.BeginTransaction())
                using (var sqlCmd = new SQLiteCommand())
                {
                    sqlCmd.Connection = sqlConn;

                    PrepareNewTypes(allItems, sqlCmd);
                    transac.Commit();
                }
            }
        }

        /// <summary>
        /// Collects the type name of each item, and the property type name of each of its fields,
        /// whenever neither TypeCache nor an earlier item in this call has it. All of them are then
        /// written in one AddTypes call. This has to run before items are written, because
        /// AddManyShallow looks up each item's type id in TypeCache while building rows.
        /// </summary>
        private void PrepareNewTypes(IEnumerable<CacheItemBase> allItems, SQLiteCommand cmd)
        {
            FillTypeCache(cmd);

            //  Ok, in theory we should only have a handful of types (to this point in time less than 30),
            //  but given that the common use case is a bulk updates as lots of items are being added
            //  we need to know from a transaction consistency standpoint that we don't encounter
            //  a new type in between serializing our items and writing them to disk, otherwise we could
            //  never write them to disk (it would deadlock).
            //
            //  So, we separate this out from the actual "Add" methods.
            var newTypes = new HashSet<string>();
            foreach (CacheItemBase cib in allItems)
            {
                // Set the cache parent for this item
                cib.CacheParent = this;
                // The fields must be parsed before the loop below reads cib.Fields. Each item is
                // parsed here even when the caller already parsed the root.
                cib.ParseFields();

                // newTypes holds each name once: three new items of one type plus a field of that
                // same type add the name a single time.
                if (!newTypes.Contains(cib.ReflectedTypeName) && !TypeCache.ContainsKey(cib.ReflectedTypeName))
                {
                    newTypes.Add(cib.ReflectedTypeName);
                }

                // Field property types are registered alongside item types.
                foreach (var f in cib.Fields)
                {
                    if (!newTypes.Contains(f.PropertyReflectedTypeName) && !TypeCache.ContainsKey(f.PropertyReflectedTypeName))
                    {
                        newTypes.Add(f.PropertyReflectedTypeName);
                    }
                }
            }

            AddTypes(newTypes, cmd);
        }

        /// <summary>
        /// Appends the given names to Type_tbl and TypeCache under the write lock, numbering them
        /// from the highest stored TypeId plus one. Names TypeCache already holds are skipped. The
        /// rows go through a DataSet and command builder on the caller's command and connection, so
        /// they are written within the caller's transaction.
        /// </summary>
        private void AddTypes(IEnumerable<string> typeNames, SQLiteCommand cmd)
        {
            _cacheLock.EnterWriteLock();
            try
            {
                int typeId = 1;

                cmd.CommandType = CommandType.Text;
                // Returns the highest id plus one from the first row in descending order. An empty
                // table gives no row, ExecuteScalar returns null, and numbering starts at 1. For
                // example, with ids 1 to 4 stored, the first new name gets 5 and the next one 6.
                cmd.CommandText = string.Format("select ({0} + 1) from {1} order by {0} desc limit (1);", Schema.Type_tbl.Columns.TypeId, Schema.Type_tbl.Name);
                var result = cmd.ExecuteScalar();
                // The computed value is unboxed as long and then narrowed, because unboxing a
                // boxed long straight to int throws.
                if (result != null)
                    typeId = (int)(long)result;

                cmd.CommandType = CommandType.Text;
                cmd.CommandText = string.Format("SELECT * FROM {0}", Schema.Type_tbl.Name);

                using (var sqlAdap = new SQLiteDataAdapter(cmd))
                using (var sqlBuilder = new SQLiteCommandBuilder(sqlAdap))
                using (var dataSet = new DataSet())
                {
                    sqlAdap.Fill(dataSet);

                    foreach (string typeName in typeNames)
                    {
                        if (!TypeCache.ContainsKey(typeName))
                        {
                            // The row and the TypeCache entry are added together, so a later name
                            // in this loop, or a later row of the same write, sees the new id
                            // immediately.
                            DataRow row = dataSet.Tables[0].NewRow();
                            row[Schema.Type_tbl.Columns.TypeId] = (short)typeId;
                            row[Schema.Type_tbl.Columns.TypeName] = typeName;
                            dataSet.Tables[0].Rows.Add(row);

                            TypeCache.Add((short)typeId, typeName);
                            ++typeId;
                        }
                    }

                    // The builder derives the adapter's insert command from the SELECT * above.
                    // Update then inserts only the rows added to the DataSet after Fill and leaves
                    // the loaded rows untouched.
                    sqlBuilder.GetInsertCommand();
                    sqlAdap.Update(dataSet);
                }
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }
        }

        #endregion




        #region ICollection<CacheItemBase> functionality

        /// <summary>
        /// Adds an item to this cache.
        /// </summary>
        /// <param name="item">item to be added</param>
        public virtual void Add(CacheItemBase item)
        {
            // A null item is ignored. The upgradeable lock lets AddManyShallow and
            // AddManyParentChildRels take the write lock while this method still holds its own
            // lock.
            if (item == null)
                return;

            _cacheLock.EnterUpgradeableReadLock();
            try
            {
                PauseIfNecessary();

                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    // The root's fields are parsed before flattening, and FlattenChildren then
                    // returns the root and its descendants as the list that receives ids.
                    item.ParseFields();

                    var allItems = CacheItemBase.FlattenChildren(item, true);

                    using (var sqlTrans = sqlConn.BeginTransaction())
                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = sqlConn;

                        // Inserts each flattened item together with its fields, grams and binary
                        // fields, and overwrites each object's ItemId with its new id. This must
                        // come before the relationship insert, whose rows are taken from the tree
                        // only after the ids are set.
                        AddManyShallow(allItems, sqlCmd);

                        // Both inserts run on one command inside one transaction. A failure in
                        // either one disposes the transaction uncommitted, so none of the tree is
                        // stored.
                        if (allItems.Any())
                            AddManyParentChildRels(CacheItemBase.GetParentChildRels(item), sqlCmd);

                        sqlTrans.Commit();
                    }
                }
            }
            finally
            {
                _cacheLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Performs a bulk copy of the items provided with the internal cache data store.
        /// This is the recommended method to use when inserting lots of data into this
        /// cache database.
        /// </summary>
        /// <param name="items">items to copy</param>
        public virtual void AddMany(IEnumerable<CacheItemBase> items)
        {
            // Writes many trees in one transaction without taking the instance lock first; the
            // helpers take the write lock themselves. A null sequence is ignored.
            if (items == null)
                return;

            // The sequence is read twice below, so a lazy one is read once here; its items then
            // keep the ids that AddManyShallow gives them.
            items = items.ToList();
            PauseIfNecessary();

            // FlattenChildren gives all items of all trees, roots and descendants, for a single
            // bulk insert.
            var allItems = CacheItemBase.FlattenChildren(items);

            using (var sqlConn = new SQLiteConnection(ConnectionString))
            {
                sqlConn.Open();

                using (var sqlTrans = sqlConn.BeginTransaction())
                using (var sqlCmd = new SQLiteCommand())
                {
                    sqlCmd.Connection = sqlConn;

                    // All items of all trees get their ids in one pass, so the ids run
                    // consecutively in flattened order across the whole batch.
                    AddManyShallow(allItems, sqlCmd);

                    // Relationships are gathered per original root, after AddManyShallow has set
                    // the ids they refer to.
                    foreach (var item in items)
                        AddManyParentChildRels(CacheItemBase.GetParentChildRels(item), sqlCmd);

                    sqlTrans.Commit();
                }
            }
        }

        /// <summary>
        /// Removes an item and all fields by the Id on the item.
        /// </summary>
        /// <param name="itemId">Id of the item</param>
        /// <returns>True if a successful removal</returns>
        public virtual bool Remove(int itemId)
        {
            // Insert ids start at 1, so an id of 0 is never stored and the method returns false at
            // once.
            if (itemId == 0)
                return false;

            // The item is loaded with its children so that the ids of all its stored descendants
            // are known. Get releases its read lock before the write lock below is taken.
            var item = Get(itemId);
            if (item == null)
                return false;

            _cacheLock.EnterWriteLock();
            try
            {
                // Builds the comma list for the IN clauses: an item 12 with children 13 and 14
                // gives "12,13,14". The list holds only integers formatted by the code.
                var flattenedItemIds = string.Join(",", CacheItemBase.FlattenChildren(item, true).Select(cib => cib.ItemId.ToString()));

                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlTrans = sqlConn.BeginTransaction())
                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = sqlConn;

                        sqlCmd.CommandType = CommandType.Text;
                        // The edges whose parent is one of the removed items are deleted first.
                        // The statements after this one remove binary fields, grams, fields and
                        // items for the same ids.
                        sqlCmd.CommandText = string.Format("delete from {0} where {1} in ({2});",
                           Schema.ItemTree_tbl.Name, Schema.ItemTree_tbl.Columns.ParentItemId, flattenedItemIds);
                        sqlCmd.ExecuteNonQuery();

                        sqlCmd.CommandText = string.Format("delete from {0} where {1} in ({2});",
                           Schema.ItemBinaryField_tbl.Name, Schema.ItemBinaryField_tbl.Columns.ItemId, flattenedItemIds);
                        sqlCmd.ExecuteNonQuery();

                        // Grams are found through ItemField_tbl by item id, so this delete must
                        // run before the ItemField_tbl delete below. If it ran later, the subquery
                        // would find no fields and the grams would remain.
                        sqlCmd.CommandText = string.Format("delete from {0} where {1} in (select {1} from {2} where {3} in ({4}));",
                                Schema.Search_Field_QGram_tbl.Name, Schema.Search_Field_QGram_tbl.Columns.ItemFieldId,
                                Schema.ItemField_tbl.Name, Schema.ItemField_tbl.Columns.ItemId, flattenedItemIds);
                        sqlCmd.ExecuteNonQuery();

                        sqlCmd.CommandText = string.Format("delete from {0} where {1} in ({2});",
                           Schema.ItemField_tbl.Name, Schema.ItemField_tbl.Columns.ItemId, flattenedItemIds);
                        sqlCmd.ExecuteNonQuery();

                        sqlCmd.CommandText = string.Format("delete from {0} where {1} in ({2});",
                            Schema.Item_tbl.Name, Schema.Item_tbl.Columns.ItemId, flattenedItemIds);
                        sqlCmd.ExecuteNonQuery();

                        sqlTrans.Commit();
                    }
                }
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }

            return true;
        }

        /// <summary>
        /// Removes the item and whatever descendants the given object holds, without reloading them
        /// from the database. Children missing from the object, for example after a load with
        /// includeChildren false, are not removed. The method returns true for any non-null item
        /// with a non-zero id, whether or not any rows existed.
        /// </summary>
        public virtual bool Remove(CacheItemBase item)
        {
            if (item == null || item.ItemId == 0)
                return false;

            _cacheLock.EnterWriteLock();
            try
            {
                var flattenedItemIds = string.Join(",", CacheItemBase.FlattenChildren(item, true).Select(cib => cib.ItemId.ToString()));

                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlTrans = sqlConn.BeginTransaction())
                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = sqlConn;

                        sqlCmd.CommandType = CommandType.Text;
                        // Besides the edges whose parent is in the removed set, this also deletes
                        // the edge where the item itself is the child, such as the row linking it
                        // to its parent.
                        sqlCmd.CommandText = string.Format("delete from {0} where {1} in ({2}) or {3} = {4};",
                           Schema.ItemTree_tbl.Name, Schema.ItemTree_tbl.Columns.ParentItemId, flattenedItemIds, Schema.ItemTree_tbl.Columns.ChildItemId, item.ItemId);
                        sqlCmd.ExecuteNonQuery();

                        sqlCmd.CommandText = string.Format("delete from {0} where {1} in ({2});",
                           Schema.ItemBinaryField_tbl.Name, Schema.ItemBinaryField_tbl.Columns.ItemId, flattenedItemIds);
                        sqlCmd.ExecuteNonQuery();

                        sqlCmd.CommandText = string.Format("delete from {0} where {1} in (select {1} from {2} where {3} in ({4}));",
                                Schema.Search_Field_QGram_tbl.Name, Schema.Search_Field_QGram_tbl.Columns.ItemFieldId,
                                Schema.ItemField_tbl.Name, Schema.ItemField_tbl.Columns.ItemId, flattenedItemIds);
                        sqlCmd.ExecuteNonQuery();

                        sqlCmd.CommandText = string.Format("delete from {0} where {1} in ({2});",
                           Schema.ItemField_tbl.Name, Schema.ItemField_tbl.Columns.ItemId, flattenedItemIds);
                        sqlCmd.ExecuteNonQuery();

                        sqlCmd.CommandText = string.Format("delete from {0} where {1} in ({2});",
                            Schema.Item_tbl.Name, Schema.Item_tbl.Columns.ItemId, flattenedItemIds);
                        sqlCmd.ExecuteNonQuery();

                        sqlTrans.Commit();
                    }
                }
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }

            return true;
        }

        /// <summary>
        /// Removes a collection of items within the provided collection.  This performs more optimal than
        /// calling Remove for a few items due to the fact it optimizes delete statements per table.
        /// </summary>
        /// <param name="items"></param>
        public virtual void RemoveMany(IEnumerable<CacheItemBase> items)
        {
            // Removes all given items and their in-memory descendants with one statement per
            // table, all in one transaction. An empty sequence returns before any lock, which also
            // keeps an empty IN list out of the SQL. The sequence is enumerated twice, once by Any
            // and once by the loop.
            if (!items.Any())
                return;

            _cacheLock.EnterWriteLock();
            try
            {
                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlTrans = sqlConn.BeginTransaction())
                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = sqlConn;

                        sqlCmd.CommandType = CommandType.Text;

                        // An item reachable from two of the given roots appears twice in this
                        // list, which the IN lists tolerate.
                        var allItems = new LinkedList<CacheItemBase>();
                        foreach (CacheItemBase item in items)
                        {
                            foreach (CacheItemBase cib in CacheItemBase.FlattenChildren(item, true))
                            {
                                allItems.AddLast(cib);
                            }
                        }

                        var flattendedIds = string.Join(",", allItems.Select(cib => cib.ItemId.ToString()));

                        // Edges are removed whether a removed item is the parent or the child, so
                        // links from surviving parents to removed children are deleted too.
                        sqlCmd.CommandText = string.Format("delete from {0} where {1} in ({2}) or {3} in ({4});",
                            Schema.ItemTree_tbl.Name, Schema.ItemTree_tbl.Columns.ParentItemId, flattendedIds,
                            Schema.ItemTree_tbl.Columns.ChildItemId, flattendedIds);
                        sqlCmd.ExecuteNonQuery();

                        sqlCmd.CommandText = string.Format("delete from {0} where {1} in ({2});",
                            Schema.ItemBinaryField_tbl.Name, Schema.ItemBinaryField_tbl.Columns.ItemId, flattendedIds);
                        sqlCmd.ExecuteNonQuery();

                        sqlCmd.CommandText = string.Format("delete from {0} where {1} in (select {1} from {2} where {3} in ({4}));",
                                Schema.Search_Field_QGram_tbl.Name, Schema.Search_Field_QGram_tbl.Columns.ItemFieldId,
                                Schema.ItemField_tbl.Name, Schema.ItemField_tbl.Columns.ItemId, flattendedIds);
                        sqlCmd.ExecuteNonQuery();

                        sqlCmd.CommandText = string.Format("delete from {0} where {1} in ({2});",
                            Schema.ItemField_tbl.Name, Schema.ItemField_tbl.Columns.ItemId, flattendedIds);
                        sqlCmd.ExecuteNonQuery();

                        sqlCmd.CommandText = string.Format("delete from {0} where {1} in ({2});",
                            Schema.Item_tbl.Name, Schema.Item_tbl.Columns.ItemId, flattendedIds);
                        sqlCmd.ExecuteNonQuery();

                        sqlTrans.Commit();
                    }
                }
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Modifies an item in this cache, according to the following rules:
        /// 
        /// 1) If the item is not found in the cache, nothing happens
        /// 2) If the item is found, only changes that are different in the item are made in the cache
        /// 3) All subitems are applied based on rule # 2 above (recursively).
        /// </summary>
        /// <param name="item">the item to modify</param>
        public virtual void Modify(CacheItemBase item)
        {
            // Returns without writing when the item is null, has id 0, or is no longer stored.
            if (item == null || (item != null && item.ItemId == 0))
                return;

            var existingItem = Get(item.ItemId);
            if (existingItem == null)
                return;
            // Both trees become lists of parent-child relationships: the stored tree as Get loaded
            // it, and the given object's tree as it is in memory.
            var existing = CacheItemBase.GetParentChildRels(existingItem);
            var newRels = CacheItemBase.GetParentChildRels(item);
            // The relationship whose child is the item itself is left out, because
            // ModifyIndividualItem below writes the item's own row and fields.
            var newItems = newRels.Where(par => !par.Child.Equals(item));

            var toAdds = new LinkedList<ParentChildRel>();
            var toModify = new LinkedList<ParentChildRel>();
            var toRemove = new LinkedList<ParentChildRel>();

            // Evaluate any new items to determine new ones, as well as items that might need modifications
            foreach (var pcr in newItems)
            {
                // A stored relationship that ShallowEquals the new one marks the child as present.
                // If the full Equals differs, the child is queued for a recursive Modify. If
                // nothing matches, the child is new and is queued for insertion.
                var exist = existing.Where(pcr2 => pcr2.ShallowEquals(pcr) && !pcr2.Child.Equals(existing)).FirstOrDefault();
                if (exist != null)
                {
                    if (!pcr.Equals(exist))
                        toModify.AddLast(pcr);
                }
                else
                {
                    toAdds.AddLast(pcr);
                }
            }

            // Evaluate existing items to determine if we have any old items that no longer exist    
            foreach (var pcr2 in existing)
            {
                // Stored relationships with no ShallowEquals match among the new ones mark
                // children that the new tree no longer has.
                if (newRels.Where(pcr => pcr.ShallowEquals(pcr2)).FirstOrDefault() == null)
                {
                    toRemove.AddLast(pcr2);
                }
            }


            // Process this one on its own (it might provide information that might be needed for other modifications)
            ModifyIndividualItem(item);

            // Modify any items that we need to add
            if (toAdds.Count > 0)
            {
                // New children are inserted in a transaction of their own after the item itself
                // was written, so AddManyShallow gives them fresh ids before their edges are
                // stored. Each phase here commits separately: the item, the additions, every
                // recursive Modify and the removals.
                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlTrans = sqlConn.BeginTransaction())
                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = sqlConn;

                        AddManyShallow(toAdds.Select(pcr => pcr.Child), sqlCmd);
                        AddManyParentChildRels(toAdds, sqlCmd);

                        sqlTrans.Commit();
                    }
                }
            }

            // Modify any items that might need an update
            foreach (var itemToModify in toModify)
            {
                // Each changed child is modified by the same rules: it is reloaded from the
                // database and its own children are compared in turn.
                Modify(itemToModify.Child);
            }

            // Remove any items that might need an update
            if (toRemove.Count > 0)
            {
                // Removes the dropped children together with the descendants loaded under them in
                // the stored tree, including the edges where they are the child.
                RemoveMany(toRemove.Select(pcr => pcr.Child));
            }
        }

        #endregion




        #region Item Retrieval

        /// <summary>
        /// Returns null when the stored item is not a T, and also when no item has that id.
        /// </summary>
        public virtual T Get<T>(int itemId, bool includeBinaryFields = true, bool includeChildren = true) where T : CacheItemBase
        {
            return Get(itemId, includeBinaryFields, includeChildren) as T;
        }

        /// <summary>
        /// Loads one item by id. GetItemTreeInternal fills a dictionary with the root and, when
        /// includeChildren is set, every descendant. The fields and binary fields of all those ids
        /// are then read with one query each and attached to their items. Returns null when the id
        /// has no row joined to an ItemTree_tbl row where it is the child.
        /// </summary>
        public virtual CacheItemBase Get(int itemId, bool includeBinaryFields = true, bool includeChildren = true)
        {
            // Called before the read lock is taken, because filling TypeCache takes the write
            // lock, which a thread holding only the read lock cannot enter.
            FillTypeCache();

            _cacheLock.EnterReadLock();
            try
            {
                // Load the items, root and children
                var itemLookup = new Dictionary<int, CacheItemBase>();

                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = sqlConn;

                        // Populate the item lookup!
                        GetItemTreeInternal(sqlCmd, itemId, itemLookup, true, includeChildren);

                        // If nothing was found for the id, no item exists, and null is returned.
                        if (itemLookup.Count == 0)
                            return null;

                        // This can get pretty hefty, not sure if there's an easier way... I wish we had have soft references to 
                        // parent objects instead of strong references to parents and children though, to make this easier.
                        var flattenedItemIds = string.Join(",", itemLookup.Keys.Select(i => i.ToString()));

                        // Populate Fields in each item with a second roundtrip, I think doing this all at once would be overly complicated
                        sqlCmd.CommandText = string.Format(
                            "select ift.* from {0} ift where ift.{1} in ({2});", 
                            Schema.ItemField_tbl.Name, Schema.ItemField_tbl.Columns.ItemId, flattenedItemIds);

                        using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Field field = ReflectionCache.GetNewObject<Field>();
                                field.CacheParent = this;

                                // The field's owner is taken from the dictionary by the row's
                                // itemId. The IN list is built from the dictionary's keys, so
                                // every row finds its owner.
                                field.ItemParent = itemLookup[reader.GetInt32(reader.GetOrdinal(Schema.ItemField_tbl.Columns.ItemId))];
                                field.Populate(reader);
                                itemLookup[field.ItemId].SetField(field);
                            }
                        }

                        // Both branches read every binary field row of the loaded items. This
                        // branch also reads the contents; the other reads only the id, the owner
                        // and the property name.
                        if (includeBinaryFields)
                        {
                            sqlCmd.CommandText = string.Format(
                                "select ibf.* from {0} ibf where ibf.{1} in ({2});",
                                Schema.ItemBinaryField_tbl.Name, Schema.ItemBinaryField_tbl.Columns.ItemId, flattenedItemIds);

                            using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    BinaryField field = ReflectionCache.GetNewObject<BinaryField>();
                                    field.CacheParent = this;

                                    field.ItemParent = itemLookup[reader.GetInt32(reader.GetOrdinal(Schema.ItemBinaryField_tbl.Columns.ItemId))];
                                    field.Populate(reader, binaryFields: true);
                                    itemLookup[field.ItemId].SetField(field);
                                }
                            }
                        }
                        else
                        {
                            // Only itemBinaryFieldId, itemId and propertyName are selected, so
                            // Populate is called with binaryFields false and the contents are not
                            // read.
                            sqlCmd.CommandText = string.Format(
                                "select {2}, {1}, {3} from {0} ibf where ibf.{1} in ({4});",
                                Schema.ItemBinaryField_tbl.Name,
                                Schema.ItemBinaryField_tbl.Columns.ItemId,
                                Schema.ItemBinaryField_tbl.Columns.ItemBinaryFieldId,
                                Schema.ItemBinaryField_tbl.Columns.PropertyName,
                                flattenedItemIds);

                            using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    BinaryField field = ReflectionCache.GetNewObject<BinaryField>();
                                    field.CacheParent = this;

                                    field.ItemParent = itemLookup[reader.GetInt32(reader.GetOrdinal(Schema.ItemBinaryField_tbl.Columns.ItemId))];
                                    field.Populate(reader, binaryFields: false);
                                    itemLookup[field.ItemId].SetField(field);
                                }
                            }
                        }
                    }
                }


                // The root is stored under the requested id, so this returns it with its children
                // attached through SetSubItem; the descendants are not returned separately.
                return itemLookup[itemId];
            }
            finally
            {
                _cacheLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Finds the ids of items whose type is one of the given types, then loads them through
        /// GetItemsById with children included. The upgradeable lock lets FillTypeCache, and the
        /// temporary table in GetItemsById, take the write lock inside it. Types are matched by
        /// their exact full name as stored, one name per type.
        /// </summary>
        public virtual IEnumerable<CacheItemBase> GetItemsByType(IEnumerable<Type> types, bool includeBinaryFields = true)
        {
            var itemIds = new LinkedList<int>();

            _cacheLock.EnterUpgradeableReadLock();
            try
            {
                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = sqlConn;

                        // Ensure the type cache is filled in
                        FillTypeCache(sqlCmd);

                        // Each type's full name is looked up in TypeCache: types with ids 3 and 7
                        // give "3,7" for the IN clause.
                        var typeIds = string.Join<short>(",", types.Select(type => TypeCache[ReflectionCache.GetFullTypeName(type)]));

                        sqlCmd.CommandType = CommandType.Text;
                        sqlCmd.CommandText =
                            string.Format(@"
                    select itemId from {0} i where {1} in ({2});",
                        Schema.Item_tbl.Name, Schema.Item_tbl.Columns.TypeId, typeIds);

                        using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                itemIds.AddLast(reader.GetInt32(0));
                            }
                        }
                    }
                }

                // GetItemsById returns every item it loaded, so the descendants of the matched
                // items are in the result too, whatever their type.
                return GetItemsById(itemIds, includeBinaryFields, includeChildren: true);
            }
            finally
            {
                _cacheLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// OfType filters the combined list, which drops the descendants of other types that
        /// GetItemsById returned.
        /// </summary>
        public virtual IEnumerable<T> GetItemsByType<T>(bool includeBinaryFields = true) where T : CacheItemBase
        {
            return GetItemsByType(new List<Type>() { typeof(T) }, includeBinaryFields).OfType<T>();
        }

        /// <summary>
        /// Returns all items in this cache with a specific set of Ids. 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="ids"></param>
        /// <returns></returns>
        public virtual IEnumerable<T> GetItemsById<T>(IEnumerable<int> ids, bool includeBinaryFields = true, bool includeChildren = true)
        {
            // OfType drops every loaded item that is not a T, including loaded descendants.
            return GetItemsById(ids, includeBinaryFields, includeChildren).OfType<T>();
        }

        /// <summary>
        /// Loads the given ids, with their subtrees when includeChildren is set, and returns every
        /// item loaded, descendants included. Up to 100 requested ids are handled with IN lists
        /// under the read lock. More use a temporary id table, which needs the write lock and so
        /// upgradeable mode for the whole call. A null or empty sequence returns an empty list
        /// without touching the database.
        /// </summary>
        public virtual IEnumerable<CacheItemBase> GetItemsById(IEnumerable<int> ids, bool includeBinaryFields = true, bool includeChildren = true)
        {
            if (ids == null)
                return new List<CacheItemBase>();

            // The sequence is enumerated several times (by Count, by Join and by the tree loop),
            // so a lazy sequence is evaluated each time.
            var numberOfIds = ids.Count();
            var maxInSet = 100;
            if (numberOfIds == 0)
                return new List<CacheItemBase>();

            FillTypeCache();

            // The threshold is checked against the number of requested ids: 150 ids take the
            // upgradeable lock and a temporary table, while 40 ids take the read lock and IN
            // lists. The finally block applies the same test to the same count, so the lock taken
            // and the lock released always match.
            if (numberOfIds > maxInSet)
                _cacheLock.EnterUpgradeableReadLock();
            else
                _cacheLock.EnterReadLock();

            try
            {
                var itemLookup = new Dictionary<int, CacheItemBase>();

                string itemIds = string.Join<int>(",", ids);

                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = sqlConn;

                        // Populate the item lookup!
                        if (includeChildren)
                        {
                            // Each requested id is loaded as a root. An item already in the
                            // dictionary from an earlier subtree keeps its first entry.
                            foreach (int id in ids)
                                GetItemTreeInternal(sqlCmd, id, itemLookup, true, includeChildren);
                        }
                        else
                        {
                            sqlCmd.CommandType = CommandType.Text;
                            // A parentItemId column of 0 is selected next to the item columns,
                            // which gives Populate the same column set as the tree query.
                            sqlCmd.CommandText = string.Format(@"
                                            select
                                                0 as {2}
                                                , i.* 
                                            from 
                                                {0} i
                                            where i.{1} in ({3})",
                            Schema.Item_tbl.Name, Schema.Item_tbl.Columns.ItemId, Schema.ItemTree_tbl.Columns.ParentItemId, itemIds);

                            using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // The stored typeId is turned into a type name through
                                    // TypeCache, and an object of that type is created and filled
                                    // from the row.
                                    CacheItemBase item = ReflectionCache.GetNewObject(TypeCache[reader.GetInt16(reader.GetOrdinal(Schema.Item_tbl.Columns.TypeId))]) as CacheItemBase;
                                    item.Populate(reader);

                                    if (!itemLookup.ContainsKey(item.ItemId))
                                        itemLookup.Add(item.ItemId, item);
                                }
                            }
                        }

                        if (itemLookup.Count == 0)
                            return new List<CacheItemBase>();

                        // The field queries select the loaded subtrees, not only the requested ids.
                        itemIds = string.Join<int>(",", itemLookup.Keys);
                        string tempTableName = string.Empty;
                        // The field and binary queries below cover every loaded item, descendants
                        // included. The choice of a temporary table still depends on the requested
                        // count, though: 50 requested ids whose subtrees hold 400 items use an IN
                        // list of all 400.
                        if (numberOfIds > maxInSet)
                        {
                            // A GUID in the name keeps concurrent calls on the same file from
                            // sharing one table.
                            tempTableName = string.Format("IdRequest{0}_tbl", Guid.NewGuid().ToString("N"));

                            _cacheLock.EnterWriteLock();
                            try 
                            {
                                // Setup a temp table here because the subquery is pretty expensive in CE...
                                sqlCmd.CommandText = string.Format("create table {0} ({1} int);", tempTableName, Schema.Item_tbl.Columns.ItemId);
                                sqlCmd.ExecuteNonQuery();

                                sqlCmd.CommandText = string.Format("SELECT * FROM {0}", tempTableName);
                                sqlCmd.CommandType = CommandType.Text;

                                using (var sqlAdap = new SQLiteDataAdapter(sqlCmd))
                                using (var sqlBuilder = new SQLiteCommandBuilder(sqlAdap))
                                using (var dataSet = new DataSet())
                                {
                                    sqlAdap.Fill(dataSet);

                                    foreach (int id in itemLookup.Keys)
                                    {
                                        DataRow row = dataSet.Tables[0].NewRow();
                                        row[Schema.Item_tbl.Columns.ItemId] = id;
                                        dataSet.Tables[0].Rows.Add(row);
                                    }

                                    sqlBuilder.GetInsertCommand();
                                    sqlAdap.Update(dataSet);
                                }

                                sqlCmd.CommandType = CommandType.Text;
                                // The index is built after the rows are inserted, so it is not
                                // maintained row by row during the insert, and the joins below can
                                // use it.
                                sqlCmd.CommandText = string.Format("create index IX_{0}_{1} on {0}({1})", tempTableName, Schema.Item_tbl.Columns.ItemId);
                                sqlCmd.ExecuteNonQuery();
                            }
                            finally 
                            {
                                _cacheLock.ExitWriteLock();
                            }

                            sqlCmd.CommandType = CommandType.Text;
                            sqlCmd.CommandText = string.Format(
                                "select ift.* from {0} ift inner join {2} i on i.{1} = ift.{1};",
                                Schema.ItemField_tbl.Name, Schema.ItemField_tbl.Columns.ItemId, tempTableName);
                        }
                        else
                        {
                            sqlCmd.CommandType = CommandType.Text;
                            sqlCmd.CommandText = string.Format(
                                "select ift.* from {0} ift where ift.{1} in ({2})",
                                Schema.ItemField_tbl.Name, Schema.ItemField_tbl.Columns.ItemId, itemIds);
                        }

                        using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Field field = ReflectionCache.GetNewObject<Field>();
                                field.CacheParent = this;

                                field.ItemParent = itemLookup[reader.GetInt32(reader.GetOrdinal(Schema.Item_tbl.Columns.ItemId))];
                                field.Populate(reader);
                                itemLookup[field.ItemId].SetField(field);
                            }
                        }

                        // Only run this one if there's one with binary fields
                        if (itemLookup.Any(kvp => kvp.Value.HasBinaryFields))
                        {
                            // Binary rows are read only when at least one loaded item has
                            // HasBinaryFields set. The branches below differ only in whether the
                            // contents are read.
                            if (includeBinaryFields)
                            {

                                if (numberOfIds > maxInSet)
                                {
                                    sqlCmd.CommandText = string.Format(
                                        "select ibf.* from {0} ibf inner join {2} i on i.{1} = ibf.{1};",
                                        Schema.ItemBinaryField_tbl.Name, Schema.ItemBinaryField_tbl.Columns.ItemId, tempTableName);
                                }
                                else
                                {
                                    sqlCmd.CommandText = string.Format(
                                        "select ibf.* from {0} ibf where ibf.{1} in ({2});",
                                        Schema.ItemBinaryField_tbl.Name, Schema.ItemBinaryField_tbl.Columns.ItemId, itemIds);
                                }

                                using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        BinaryField field = ReflectionCache.GetNewObject<BinaryField>();
                                        field.CacheParent = this;

                                        field.ItemParent = itemLookup[reader.GetInt32(reader.GetOrdinal(Schema.ItemBinaryField_tbl.Columns.ItemId))];
                                        field.Populate(reader, binaryFields: true);
                                        itemLookup[field.ItemId].SetField(field);
                                    }
                                }
                            }
                            else
                            {
                                if (numberOfIds > maxInSet)
                                {
                                    sqlCmd.CommandText = string.Format(
                                        "select {2}, ibf.{1}, {3} from {0} ibf inner join {4} i on i.{1} = ibf.{1};",
                                        Schema.ItemBinaryField_tbl.Name,
                                        Schema.ItemBinaryField_tbl.Columns.ItemId,
                                        Schema.ItemBinaryField_tbl.Columns.ItemBinaryFieldId,
                                        Schema.ItemBinaryField_tbl.Columns.PropertyName,
                                        tempTableName
                                    );
                                }
                                else
                                {
                                    sqlCmd.CommandText = string.Format(
                                        "select {2}, ibf.{1}, {3} from {0} ibf where ibf.{1} in ({4});",
                                        Schema.ItemBinaryField_tbl.Name,
                                        Schema.ItemBinaryField_tbl.Columns.ItemId,
                                        Schema.ItemBinaryField_tbl.Columns.ItemBinaryFieldId,
                                        Schema.ItemBinaryField_tbl.Columns.PropertyName,
                                        itemIds
                                    );
                                }

                                using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        BinaryField field = ReflectionCache.GetNewObject<BinaryField>();
                                        field.CacheParent = this;
                                        field.ItemParent = itemLookup[reader.GetInt32(reader.GetOrdinal(Schema.ItemBinaryField_tbl.Columns.ItemId))];

                                        field.Populate(reader, false);
                                        itemLookup[field.ItemId].SetField(field);
                                    }
                                }
                            }
                        }

                        // The temporary table is dropped under the write lock once all reads from
                        // it are done.
                        if (numberOfIds > maxInSet)
                        {
                            _cacheLock.EnterWriteLock();
                            try
                            {
                                sqlCmd.CommandType = CommandType.Text;
                                sqlCmd.CommandText = string.Format("drop table {0}", tempTableName);
                                sqlCmd.ExecuteNonQuery();
                            }
                            finally 
                            {
                                _cacheLock.ExitWriteLock();
                            }
                        }
                    }
                }

                // The result holds every loaded item, roots and descendants alike. Requesting id
                // 12 with children 13 and 14 returns three items, and the two children are also
                // attached to 12.
                return itemLookup.Values;
            }
            finally
            {
                if (numberOfIds > maxInSet)                
                    _cacheLock.ExitUpgradeableReadLock();
                else
                    _cacheLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns all the items in this cache.  Generally you don't want to be calling this method,
        /// unless you specifically need to iterate over the entire contents of the database.
        /// </summary>
        /// <param name="includeBinaryFields"></param>
        /// <returns></returns>
        public virtual IEnumerable<CacheItemBase> GetAll(bool includeBinaryFields = true)
        {
            // TypeCache must be filled before any row is turned into an object, because each
            // item's type name comes from it.
            FillTypeCache();

            // Upgradeable mode lets the temporary-table steps below take the write lock.
            _cacheLock.EnterUpgradeableReadLock();
            try
            {
                var itemLookup = new Dictionary<int, CacheItemBase>();
                var initialItemIds = new LinkedList<int>();

                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlCmd = new SQLiteCommand())
                    {
                        var w = new Stopwatch();
                        w.Start();
                        sqlCmd.Connection = sqlConn;

                        // Populate the item lookup with the item ids
                        sqlCmd.CommandType = CommandType.Text;
                        sqlCmd.CommandText = string.Format(@"
                    select {1} from {0} i;"
                , Schema.Item_tbl.Name
                , Schema.Item_tbl.Columns.ItemId);

                        using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                initialItemIds.AddLast(reader.GetInt32(0));
                            }
                        }

                        // Every stored item is walked as a root, so children are also reached as
                        // roots. The dictionary keeps the first object made for each id, which may
                        // be the one created while walking its parent.
                        foreach (int id in initialItemIds)
                            GetItemTreeInternal(sqlCmd, id, itemLookup, true, true);

                        if (itemLookup.Count == 0)
                            return new List<CacheItemBase>();


                        w.Stop();

                        // Setup a temp table here because the subquery is pretty expensive in CE...
                        var tempTableName = string.Format("IdRequest{0}_tbl", Guid.NewGuid().ToString("N"));

                        // All item ids go into a temporary table here, however many there are, and
                        // the fields and binary fields are then joined to it instead of being
                        // listed in IN clauses.
                        _cacheLock.EnterWriteLock();
                        try
                        {
                            sqlCmd.CommandText = string.Format("create table {0} ({1} int);", tempTableName, Schema.Item_tbl.Columns.ItemId);
                            sqlCmd.ExecuteNonQuery();

                            sqlCmd.CommandText = string.Format("SELECT * FROM {0}", tempTableName);
                            sqlCmd.CommandType = CommandType.Text;

                            using (var sqlAdap = new SQLiteDataAdapter(sqlCmd))
                            using (var sqlBuilder = new SQLiteCommandBuilder(sqlAdap))
                            using (var dataSet = new DataSet())
                            {
                                sqlAdap.Fill(dataSet);

                                foreach (int id in itemLookup.Keys)
                                {
                                    DataRow row = dataSet.Tables[0].NewRow();
                                    row[Schema.Item_tbl.Columns.ItemId] = id;
                                    dataSet.Tables[0].Rows.Add(row);
                                }

                                sqlBuilder.GetInsertCommand();
                                sqlAdap.Update(dataSet);
                            }

                            sqlCmd.CommandType = CommandType.Text;
                            sqlCmd.CommandText = string.Format("create index IX_{0}_{1} on {0}({1})", tempTableName, Schema.Item_tbl.Columns.ItemId);
                            sqlCmd.ExecuteNonQuery();
                        }
                        finally
                        {
                            _cacheLock.ExitWriteLock();
                        }

                        sqlCmd.CommandType = CommandType.Text;
                        sqlCmd.CommandText = string.Format(
                            "select ift.* from {0} ift inner join {2} i on i.{1} = ift.{1};",
                            Schema.ItemField_tbl.Name, Schema.ItemField_tbl.Columns.ItemId, tempTableName);

                        using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Field field = ReflectionCache.GetNewObject<Field>();
                                field.CacheParent = this;

                                field.ItemParent = itemLookup[reader.GetInt32(reader.GetOrdinal(Schema.ItemField_tbl.Columns.ItemId))];
                                field.Populate(reader);
                                itemLookup[field.ItemId].SetField(field);
                            }
                        }

                        if (includeBinaryFields)
                        {
                            sqlCmd.CommandText = string.Format(
                                "select ibf.* from {0} ibf inner join {2} i on i.{1} = ibf.{1};",
                                Schema.ItemBinaryField_tbl.Name, Schema.ItemBinaryField_tbl.Columns.ItemId, tempTableName);

                            using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    BinaryField field = ReflectionCache.GetNewObject<BinaryField>();
                                    field.CacheParent = this;

                                    field.ItemParent = itemLookup[reader.GetInt32(reader.GetOrdinal(Schema.ItemBinaryField_tbl.Columns.ItemId))];
                                    field.Populate(reader, binaryFields: true);
                                    itemLookup[field.ItemId].SetField(field);
                                }
                            }
                        }
                        else
                        {
                            sqlCmd.CommandText = string.Format(
                                "select {2}, ibf.{1}, {3} from {0} ibf inner join {4} i on i.{1} = ibf.{1};",
                                Schema.ItemBinaryField_tbl.Name,
                                Schema.ItemBinaryField_tbl.Columns.ItemId,
                                Schema.ItemBinaryField_tbl.Columns.ItemBinaryFieldId,
                                Schema.ItemBinaryField_tbl.Columns.PropertyName,
                                tempTableName
                            );

                            using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    BinaryField field = ReflectionCache.GetNewObject<BinaryField>();
                                    field.CacheParent = this;

                                    field.ItemParent = itemLookup[reader.GetInt32(reader.GetOrdinal(Schema.ItemBinaryField_tbl.Columns.ItemId))];
                                    field.Populate(reader, false);
                                    itemLookup[field.ItemId].SetField(field);
                                }
                            }
                        }

                        _cacheLock.EnterWriteLock();
                        try
                        {
                            sqlCmd.CommandType = CommandType.Text;
                            sqlCmd.CommandText = string.Format("drop table {0}", tempTableName);
                            sqlCmd.ExecuteNonQuery();
                        }
                        finally
                        {
                            _cacheLock.ExitWriteLock();
                        }
                    }
                }

                // Returns every stored item that has a tree row, each with its fields. Children
                // appear both on their parents and as entries of their own.
                return itemLookup.Values;
            }
            finally
            {
                _cacheLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Returns the id at a zero-based position in ascending id order. The inner query keeps the
        /// first index + 1 ids, and the outer query takes the largest of them. With ids 5, 7 and 9,
        /// index 1 keeps 5 and 7 and returns 7, while index 10 keeps all three and returns 9. On an
        /// empty table no row comes back, and 0 is returned.
        /// </summary>
        protected virtual int GetNthItemId(int index)
        {
            _cacheLock.EnterReadLock();
            try
            {
                int itemId = 0;
                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlCmd = new SQLiteCommand())
                    {
                        Stopwatch timer = new Stopwatch();
                        timer.Start();

                        sqlCmd.Connection = sqlConn;

                        sqlCmd.CommandType = CommandType.Text;
                        sqlCmd.CommandText = string.Format(@"
                    select itemId from
                    (
                        select itemId from {0} i order by itemId asc limit ({1})
                    ) a
                    order by a.itemId desc limit (1);",
                                Schema.Item_tbl.Name,
                                index + 1);

                        var result = sqlCmd.ExecuteScalar();
                        if (result != null)
                            itemId = (int)result;
                    }
                }

                return itemId;
            }
            finally
            {
                _cacheLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns null when the item with the highest id is not a T, or when the cache is empty.
        /// </summary>
        public T Last<T>() where T : CacheItemBase
        {
            return Last() as T;
        }

        /// <summary>
        /// Loads the item with the highest id. On an empty table itemId stays 0, and Get(0) returns
        /// null.
        /// </summary>
        public CacheItemBase Last()
        {
            _cacheLock.EnterUpgradeableReadLock();
            try
            {
                int itemId = 0;
                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlCmd = new SQLiteCommand())
                    {
                        Stopwatch timer = new Stopwatch();
                        timer.Start();

                        sqlCmd.Connection = sqlConn;

                        sqlCmd.CommandType = CommandType.Text;
                        sqlCmd.CommandText = string.Format(@"
                    select itemId from {0}
                    order by itemId desc limit (1);",
                                Schema.Item_tbl.Name);

                        var result = sqlCmd.ExecuteScalar();
                        if (result != null)
                            itemId = (int)result;
                    }
                }

                // Get is called while this lock is held. The recursive lock policy allows Get's
                // own read lock, and the upgradeable lock lets Get fill the type map.
                return Get(itemId);
            }
            finally
            {
                _cacheLock.ExitUpgradeableReadLock();
            }
        }

        #endregion

        #region Search

        /// <summary>
        /// Searches field values contained in this cache.  Each result will contain
        /// a rank value as a double.
        /// </summary>
        /// <param name="searchText">text to search</param>
        /// <param name="maxResults">how many results to return</param>
        /// <returns>Results from the search query</returns>
        public virtual IEnumerable<SearchFieldResult> SearchFields(string searchText, int maxResults = 0, IEnumerable<string> types = null)
        {
            // Ranks fields by how many q-grams their text shares with searchText. The query's
            // grams go into a temporary table, one SQL statement scores the fields against it, and
            // the table is dropped afterwards. Each result carries the field and its score as
            // HitRatio. The returned fields have no ItemParent set.
            var gramUtil = new GramUtil(searchText);
            LinkedList<SearchFieldResult> results = new LinkedList<SearchFieldResult>();

            _cacheLock.EnterUpgradeableReadLock();
            try
            {
                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = sqlConn;

                        // Ensure the type cache is filled in
                        FillTypeCache(sqlCmd);

                        // GramUtil turns the search text into grams, each with a count. The sum of
                        // those counts is the query total used in the ratio.
                        var grams = gramUtil.GetGrams();

                        // needs a temp table here because the subquery is pretty expensive in CE...
                        var tempTableName = string.Format("SearchResults{0}_tbl", Guid.NewGuid().ToString("N"));

                        sqlCmd.CommandType = CommandType.Text;

                        try
                        {
                            // The write lock covers creating and filling the temporary table; the
                            // scoring query that follows runs under upgradeable mode only.
                            _cacheLock.EnterWriteLock();

                            sqlCmd.CommandText = string.Format("create table {0} ({2} nvarchar({1}), {3} int);",
                            tempTableName, gramUtil.QLength, Schema.Search_Field_QGram_tbl.Columns.Gram, Schema.Search_Field_QGram_tbl.Columns.Count);

                            sqlCmd.ExecuteNonQuery();

                            sqlCmd.CommandText = string.Format("SELECT * FROM {0}", tempTableName);
                            sqlCmd.CommandType = CommandType.Text;

                            using (var sqlAdap = new SQLiteDataAdapter(sqlCmd))
                            using (var sqlBuilder = new SQLiteCommandBuilder(sqlAdap))
                            using (var dataSet = new DataSet())
                            {
                                sqlAdap.Fill(dataSet);

                                foreach (var gram in grams)
                                {
                                    DataRow row = dataSet.Tables[0].NewRow();
                                    row["gram"] = gram.Gram;
                                    row["count"] = gram.Count;
                                    dataSet.Tables[0].Rows.Add(row);
                                }

                                sqlBuilder.GetInsertCommand();
                                sqlAdap.Update(dataSet);
                            }

                        }
                        finally
                        {
                            _cacheLock.ExitWriteLock();
                        }

                        sqlCmd.CommandType = CommandType.Text;

                        // maxResults 0 means no outer limit. Any other value is written after the
                        // order by.
                        var q = string.Empty;
                        
                        // SQL Compact doesn't accept LIMIT () with nothing inside the parentheses.
                        if(maxResults == 0)
                        {
                            q = "";
                        }
                        else
                        {
                            q = string.Format(" LIMIT ({0})", maxResults);
                        }


                        // A field's overlap is the sum, over shared grams, of the smaller of the
                        // two counts; a gram counted twice in the field and once in the query adds
                        // 1. Fields with an overlap below 3 are dropped, and the 1500 with the
                        // most overlap are kept. The score is (overlap / (propertyValueLength +
                        // QLength - 1)) * (overlap / query total). For example, with QLength 3, a
                        // field of length 10 with overlap 6 against a query of 8 grams scores 6/12
                        // * 6/8 = 0.375.
                        sqlCmd.CommandText = "SELECT itf.*, ratio" + string.Format(@"
FROM 
(
	SELECT
		sub.{3}
		,	((sub.{8} * 1.0 / (qn.{7} + {0})) * (sub.{8} * 1.0 / {1})) AS ratio
	FROM
	(
        select
			g.{3}
			,	SUM( CASE WHEN g.{8} > q.{8} THEN q.{8} ELSE g.{8} END ) AS {8} 
		FROM 
			{2} q
			INNER JOIN {9} g ON g.gram = q.gram
		GROUP BY g.{3}
        HAVING SUM ( CASE WHEN g.{8} > q.{8} THEN q.{8} ELSE g.{8} END ) >= {10}
	) sub
	INNER JOIN {4} qn ON qn.{3} = sub.{3}
    ORDER BY {8} DESC    
    LIMIT (1500)
) sub2
inner join {4} itf on itf.{3} = sub2.{3}
inner join {5} i on i.{6} = itf.{6}",

                            gramUtil.QLength - 1, grams.Sum(gr => gr.Count), tempTableName, Schema.Search_Field_QGram_tbl.Columns.ItemFieldId,
                            Schema.ItemField_tbl.Name, Schema.Item_tbl.Name, Schema.Item_tbl.Columns.ItemId, Schema.ItemField_tbl.Columns.PropertyValueLength,
                            Schema.Search_Field_QGram_tbl.Columns.Count, Schema.Search_Field_QGram_tbl.Name, 3);



                        // Here the types are type-name strings looked up directly in TypeCache.
                        // The statement has no where clause, so the appended "and" extends the
                        // last inner join's on condition, which filters rows the same way. The
                        // filter applies after the 1500-field cut.
                        if (types != null)
                        {
                            var typeIds = string.Join(",", types.Select(type => this.TypeCache[type].ToString()).ToArray());

                            sqlCmd.CommandText += string.Format(
                                    " and i.{0} in (" + typeIds + ")",
                                    Schema.Item_tbl.Columns.TypeId
                                );
                        }


                        // Results are ordered by score, highest first, and the limit from
                        // maxResults applies after that ordering.
                        sqlCmd.CommandText += "\n order by ratio desc" + q + ";";

                        using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                SearchFieldResult sfr = ReflectionCache.GetNewObject<SearchFieldResult>();

                                Field field = ReflectionCache.GetNewObject<Field>();
                                field.CacheParent = this;
                                field.Populate(reader);

                                sfr.Field = field;
                                // The ratio is read through its string form and parsed back into a
                                // double.
                                sfr.HitRatio = double.Parse(reader.GetValue(reader.GetOrdinal("ratio")).ToString());

                                results.AddLast(sfr);
                            }
                        }

                        // The temporary table is dropped under the write lock after the reader has
                        // been disposed.
                        try
                        {
                            _cacheLock.EnterWriteLock();

                            sqlCmd.CommandText = string.Format("drop table {0};", tempTableName);
                            sqlCmd.ExecuteNonQuery();
                        }
                        finally
                        {
                            _cacheLock.ExitWriteLock();
                        }
                    }
                }
            }
            finally
            {
                _cacheLock.ExitUpgradeableReadLock();
            }


            return results;
        }

        /// <summary>
        /// Untyped form of SearchItems&lt;T&gt;; by default binary contents are left out.
        /// </summary>
        public virtual IEnumerable<CacheItemBase> SearchItems(string searchText, int maxResults = 0, IEnumerable<Type> itemTypes = null, bool includeBinaryFields = false)
        {
            return SearchItems<CacheItemBase>(searchText, maxResults, itemTypes, includeBinaryFields);
        }

        /// <summary>
        /// Ranks whole items by their best-scoring field. Each field score is computed as in
        /// SearchFields and multiplied by the field's relativeWeight, and the highest per item
        /// becomes its HitRatio. The top items are loaded with all their fields, then with their
        /// binary fields, and returned ordered by HitRatio, highest first. Each stored item is cast
        /// to T, so an item that is not a T throws InvalidCastException.
        /// </summary>
        public virtual IEnumerable<T> SearchItems<T>(string searchText, int maxResults = 0, IEnumerable<Type> itemTypes = null, bool includeBinaryFields = false) where T : CacheItemBase
        {
            _cacheLock.EnterUpgradeableReadLock();
            try
            {
                var gramUtil = new GramUtil(searchText);
                var itemLookup = new Dictionary<int, T>();

                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = sqlConn;

                        // Ensure the type cache is filled in
                        FillTypeCache(sqlCmd);

                        var grams = gramUtil.GetGrams();

                        // needs a temp table here because the subquery is pretty expensive in CE...
                        var tempTableName = string.Format("SearchResults{0}_tbl", Guid.NewGuid().ToString("N"));

                        sqlCmd.CommandType = CommandType.Text;

                        try
                        {
                            _cacheLock.EnterWriteLock();
                            sqlCmd.CommandText = string.Format("create table {0} ({2} nvarchar({1}), {3} int);",
                                tempTableName, gramUtil.QLength, Schema.Search_Field_QGram_tbl.Columns.Gram, Schema.Search_Field_QGram_tbl.Columns.Count);
                            sqlCmd.ExecuteNonQuery();

                            sqlCmd.CommandText = string.Format("SELECT * FROM {0}", tempTableName);
                            sqlCmd.CommandType = CommandType.Text;

                            using (var sqlAdap = new SQLiteDataAdapter(sqlCmd))
                            using (var sqlBuilder = new SQLiteCommandBuilder(sqlAdap))
                            using (var dataSet = new DataSet())
                            {
                                sqlAdap.Fill(dataSet);

                                foreach (var gram in grams)
                                {
                                    DataRow row = dataSet.Tables[0].NewRow();
                                    row["gram"] = gram.Gram;
                                    row["count"] = gram.Count;
                                    dataSet.Tables[0].Rows.Add(row);
                                }

                                sqlBuilder.GetInsertCommand();
                                sqlAdap.Update(dataSet);
                            }
                        }
                        finally
                        {
                            _cacheLock.ExitWriteLock();
                        }

                        sqlCmd.CommandType = CommandType.Text;

                        // sub computes each field's overlap as in SearchFields, and sub2 turns the
                        // overlaps into weighted ratios. sub3 keeps the best ratio per item, and
                        // only the top maxResults items, or 3000 when maxResults is 0. The outer
                        // joins return one row per field of each kept item, joined to its item row
                        // and to the ItemTree_tbl row where it is the child, so an item without
                        // such a row drops out.
                        sqlCmd.CommandText = string.Format(@"
select 
    i.{11}
    , i.{17}
    , pcr.{16}
    , i.{13}
    , itf2.* 
    , sub3.ratio
from 
( 
    select
        sub2.{3} 
        , max(ratio) as ratio
	FROM 
	(
		SELECT
			qn.{3}
			, sub.{4}
			,	((sub.{6} * 1.0 / (qn.{5} + {0})) * (sub.{6} * 1.0 / {1})) * qn.relativeWeight AS ratio
		FROM
		(
			select
				g.{4}
				,	SUM( CASE WHEN g.{6} > q.{6} THEN q.{6} ELSE g.{6} END ) AS {6} 
			FROM 
				{2} q
				INNER JOIN {7} g ON g.{10} = q.{10}
			GROUP BY g.{4}
			HAVING SUM ( CASE WHEN g.{6} > q.{6} THEN q.{6} ELSE g.{6} END ) >= 3
		) sub
		INNER JOIN {8} qn ON qn.{4} = sub.{4}
	) sub2
	group by {3}
    order by ratio desc
    limit ({12})
) sub3
inner join {8} itf2 on itf2.{3} = sub3.{3}
inner join {9} i on i.{3} = sub3.{3}
inner join {14} pcr on i.{3} = pcr.{15}",

                            gramUtil.QLength - 1, // 0
                            grams.Sum(gr => gr.Count), // 1
                            tempTableName, // 2
                            Schema.ItemField_tbl.Columns.ItemId, // 3
                            Schema.ItemField_tbl.Columns.ItemFieldId, // 4
                            Schema.ItemField_tbl.Columns.PropertyValueLength, // 5
                            Schema.Search_Field_QGram_tbl.Columns.Count, // 6
                            Schema.Search_Field_QGram_tbl.Name, // 7
                            Schema.ItemField_tbl.Name, // 8
                            Schema.Item_tbl.Name, // 9
                            Schema.Search_Field_QGram_tbl.Columns.Gram, // 10
                            Schema.Item_tbl.Columns.TypeId, // 11
                            (maxResults == 0) ? 3000 : maxResults, // 12 Maximum results in case there is no max results limit
                            Schema.Item_tbl.Columns.HasSubItems, // 13
                            Schema.ItemTree_tbl.Name, // 14
                            Schema.ItemTree_tbl.Columns.ChildItemId, // 15
                            Schema.ItemTree_tbl.Columns.ParentItemId, // 16
                            Schema.Item_tbl.Columns.HasBinaryFields // 17
                            );

                        // The type filter extends the last join's on condition and applies after
                        // sub3's limit, so it narrows the kept items instead of choosing among
                        // more of them.
                        if (itemTypes != null)
                        {
                            var typeIds = string.Join(",", itemTypes.Select(type => this.TypeCache[ReflectionCache.GetFullTypeName(type)].ToString( )).ToArray());
                            sqlCmd.CommandText += string.Format(" and i.{0} in ({1})", Schema.Item_tbl.Columns.TypeId, typeIds);

                        }

                        using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {

                                int itemId = reader.GetInt32(reader.GetOrdinal(Schema.ItemField_tbl.Columns.ItemId));

                                // The first row of an item creates the item from its stored type
                                // and sets HitRatio from sub3's ratio, which all rows of that item
                                // share. Every row then adds one field.
                                if (!itemLookup.ContainsKey(itemId))
                                {
                                    T item = (T)ReflectionCache.GetNewObject(this.TypeCache[reader.GetInt16(reader.GetOrdinal(Schema.Item_tbl.Columns.TypeId))]);
                                    item.CacheParent = this;

                                    item.Populate(reader);
                                    item.HitRatio = double.Parse(reader.GetValue(reader.GetOrdinal("ratio")).ToString());

                                    itemLookup.Add(itemId, item);
                                }

                                Field field = ReflectionCache.GetNewObject<Field>();
                                field.CacheParent = this;
                                field.ItemParent = itemLookup[itemId];

                                field.Populate(reader);

                                itemLookup[itemId].SetField(field);
                            }
                        }

                        // Binary fields are read for every item found, without checking
                        // HasBinaryFields. When nothing matched, the list is empty and this step
                        // is skipped.
                        var itemIds = string.Join(",", itemLookup.Keys.Select(g => g.ToString()));
                        if (itemIds.Length > 0)
                        {
                            if (includeBinaryFields)
                            {
                                sqlCmd.CommandText = string.Format(
                                        "select ibf.* from {0} ibf where ibf.{1} in ({2});",
                                        Schema.ItemBinaryField_tbl.Name, Schema.ItemBinaryField_tbl.Columns.ItemId, itemIds);
                                using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        BinaryField field = ReflectionCache.GetNewObject<BinaryField>();
                                        field.CacheParent = this;

                                        field.ItemParent = itemLookup[reader.GetInt32(reader.GetOrdinal(Schema.Item_tbl.Columns.ItemId))];
                                        field.Populate(reader, binaryFields: true);
                                        itemLookup[field.ItemId].SetField(field);
                                    }
                                }
                            }
                            else
                            {
                                sqlCmd.CommandText = string.Format(
                                        "select {2}, {1}, {3} from {0} ibf where ibf.{1} in ({4})",
                                        Schema.ItemBinaryField_tbl.Name, Schema.ItemBinaryField_tbl.Columns.ItemId, Schema.ItemBinaryField_tbl.Columns.ItemBinaryFieldId, Schema.ItemBinaryField_tbl.Columns.PropertyName, itemIds
                                    );
                                using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        BinaryField field = ReflectionCache.GetNewObject<BinaryField>();
                                        field.CacheParent = this;

                                        field.ItemParent = itemLookup[reader.GetInt32(reader.GetOrdinal(Schema.Item_tbl.Columns.ItemId))];

                                        field.Populate(reader, binaryFields: false);
                                        itemLookup[field.ItemId].SetField(field);
                                    }
                                }
                            }
                        }


                        try
                        {
                            _cacheLock.EnterWriteLock();

                            sqlCmd.CommandText = string.Format("drop table {0};", tempTableName);
                            sqlCmd.ExecuteNonQuery();
                        }
                        finally
                        {
                            _cacheLock.ExitWriteLock();
                        }
                    }
                }

                // The ordering is lazy: it runs when the caller enumerates the result, over the
                // dictionary already filled here.
                return itemLookup.Values.OrderByDescending((cib) => cib.HitRatio);
            }
            finally
            {
                _cacheLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Returns fields whose propertyValueAsString matches query with LIKE, optionally limited
        /// to items of the given types; maxResults 0 means no limit. Wildcards are added around the
        /// text, and any % or _ inside it also act as wildcards. The returned fields have no
        /// ItemParent set.
        /// </summary>
        public IEnumerable<Field> QueryFields(string query, int maxResults = 0, IEnumerable<Type> itemTypes = null, bool wildcardPrefix = true, bool wildcardSuffix = true)
        {
            _cacheLock.EnterUpgradeableReadLock();
            try
            {
                LinkedList<Field> results = new LinkedList<Field>();

                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = sqlConn;

                        // Ensure the type cache is filled in
                        FillTypeCache(sqlCmd);

                        sqlCmd.CommandType = CommandType.Text;

                        // With both flags set, "abc" becomes "%abc%" and matches anywhere. With
                        // only wildcardPrefix it becomes "%abc" and matches values that end in
                        // abc.
                        if (wildcardPrefix)
                            query = string.Format("%{0}", query);

                        if (wildcardSuffix)
                            query = string.Format("{0}%", query);

                        // The pattern is bound as a parameter and is not spliced into the SQL
                        // text. SQLite's LIKE ignores case for ASCII letters.
                        sqlCmd.Parameters.Add(new SQLiteParameter("@query", query));

                        string limitText = string.Empty;

                        // SQL Compact doesn't accept LIMIT () with nothing inside the parentheses.
                        if (maxResults == 0)
                        {
                            limitText = "select \n";
                        }
                        else
                        {
                            limitText = string.Format("select \n");
                        }

                        // The join to Item_tbl is always made, so a field is returned only if its
                        // item row exists.
                        limitText += string.Format(@"
    itf.*
from
    {0} itf
    inner join {2} i on i.{3} = itf.{3}
where
    itf.{1} like @query", Schema.ItemField_tbl.Name, Schema.ItemField_tbl.Columns.PropertyValueAsString,
                                    Schema.Item_tbl.Name, Schema.Item_tbl.Columns.ItemId, maxResults);

                        // Type ids come from TypeCache by each type's full name and are appended
                        // as "and i.typeId in (...)".
                        if (itemTypes != null)
                        {
                            var typeIds = string.Join(",", itemTypes.Select(type => this.TypeCache[ReflectionCache.GetFullTypeName(type)].ToString()));
                            limitText += string.Format("\nand i.{1} in ({0})", typeIds, Schema.Item_tbl.Columns.TypeId);
                        }

                        // A negative limit is no limit, which maxResults 0 stands for.
                        limitText += string.Format("\nlimit ({0})", maxResults > 0 ? maxResults : -1);
                        sqlCmd.CommandText = limitText;


                        using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Field field = ReflectionCache.GetNewObject(typeof(Field)) as Field;
                                field.CacheParent = this;

                                field.Populate(reader);

                                results.AddLast(field);
                            }
                        }
                    }
                }

                return results;
            }
            finally
            {
                _cacheLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Works like the single-pattern QueryFields, except that each pattern gets its own
        /// parameter and the LIKE tests are joined with or, so a field matching any pattern is
        /// returned once.
        /// </summary>
        public IEnumerable<Field> QueryFields(IEnumerable<string> queries, int maxResults = 0, IEnumerable<Type> itemTypes = null, bool wildcardPrefix = true, bool wildcardSuffix = true)
        {
            _cacheLock.EnterUpgradeableReadLock();
            try
            {
                LinkedList<Field> results = new LinkedList<Field>();

                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = sqlConn;

                        // Ensure the type cache is filled in
                        FillTypeCache(sqlCmd);

                        sqlCmd.CommandType = CommandType.Text;

                        List<string> parameters = new List<string>();

                        foreach (var qi in queries)
                        {
                            var query = qi;
                            if (wildcardPrefix)
                                query = string.Format("%{0}", query);

                            if (wildcardSuffix)
                                query = string.Format("{0}%", query);

                            // A fresh GUID names each parameter so the parameter names never
                            // clash.
                            var param = string.Format("@{0}", Guid.NewGuid().ToString("N"));
                            parameters.Add(param);

                            sqlCmd.Parameters.Add(new SQLiteParameter(param, query));
                        }

                        string limitText = string.Empty;

                        // SQL Compact doesn't accept LIMIT () with nothing inside the parentheses.
                        if (maxResults == 0)
                        {
                            limitText = "select \n";
                        }
                        else
                        {
                            limitText = "select \n";
                        }

                        limitText += string.Format(@"
                            itf.*
                        from
                            {0} itf
                            inner join {2} i on i.{3} = itf.{3}
                        where
                        ",
                        Schema.ItemField_tbl.Name, Schema.ItemField_tbl.Columns.PropertyValueAsString,
                                    Schema.Item_tbl.Name, Schema.Item_tbl.Columns.ItemId, maxResults);

                        var paramText = " (\n";
                        // Two patterns give "(itf.propertyValueAsString like @a or
                        // itf.propertyValueAsString like @b)", where a and b are the GUID names.
                        paramText += string.Join(" or ", parameters.Select(param => string.Format("itf.{0} like {1}", Schema.ItemField_tbl.Columns.PropertyValueAsString, param)).ToArray());
                        paramText += "\n)\n";

                        limitText += paramText;

                        if (itemTypes != null)
                        {
                            var typeIds = string.Join(",", itemTypes.Select(type => this.TypeCache[ReflectionCache.GetFullTypeName(type)].ToString()));
                            limitText += string.Format("\nand i.{1} in ({0})", typeIds, Schema.Item_tbl.Columns.TypeId);
                        }

                        // A negative limit is no limit, which maxResults 0 stands for.
                        limitText += string.Format("\nlimit ({0})", maxResults > 0 ? maxResults : -1);
                        sqlCmd.CommandText = limitText;


                        using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Field field = ReflectionCache.GetNewObject(typeof(Field)) as Field;
                                field.CacheParent = this;

                                field.Populate(reader);

                                results.AddLast(field);
                            }
                        }
                    }
                }

                return results;
            }
            finally
            {
                _cacheLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// strict true means no wildcards, so the text must match the whole stored value (apart
        /// from LIKE ignoring ASCII case); strict false adds both wildcards.
        /// </summary>
        public IEnumerable<CacheItemBase> QueryItems(string searchText, int maxResults = 0, IEnumerable<Type> itemTypes = null, bool includeBinaryFields = false, bool strict = true, IEnumerable<string> propertyNames = null)
        {
            return QueryItems<CacheItemBase>(searchText, maxResults, itemTypes, includeBinaryFields, !strict, !strict, propertyNames);
        }

        /// <summary>
        /// Untyped form that passes the wildcard flags through unchanged.
        /// </summary>
        public IEnumerable<CacheItemBase> QueryItems(string query, int maxResults = 0, IEnumerable<Type> itemTypes = null, bool includeBinaryFields = false, bool wildcardPrefix = true, bool wildcardSuffix = true, IEnumerable<string> propertyNames = null)
        {
            return QueryItems<CacheItemBase>(query, maxResults, itemTypes, includeBinaryFields, wildcardPrefix, wildcardSuffix, propertyNames);
        }

        /// <summary>
        /// Typed form of the strict overload; strict is mapped onto both wildcard flags.
        /// </summary>
        public virtual IEnumerable<T> QueryItems<T>(string query, int maxResults = 0, IEnumerable<Type> itemTypes = null, bool includeBinaryFields = false, bool strict = true, IEnumerable<string> propertyNames = null) where T : CacheItemBase
        {
            return QueryItems<T>(query, maxResults, itemTypes, includeBinaryFields, !strict, !strict, propertyNames);
        }

        /// <summary>
        /// Finds items with at least one field matching the pattern, optionally restricted to the
        /// given property names and item types. Each is returned with all its fields, not only the
        /// matching ones. maxResults limits the number of items, not rows. A null, empty or
        /// whitespace query returns an empty list without touching the database.
        /// </summary>
        public virtual IEnumerable<T> QueryItems<T>(string query, int maxResults = 0, IEnumerable<Type> itemTypes = null, bool includeBinaryFields = false, bool wildcardPrefix = true, bool wildcardSuffix = true, IEnumerable<string> propertyNames = null) where T : CacheItemBase
        {
            if (string.IsNullOrWhiteSpace(query))
                return new List<T>();

            // Filled before the read lock, for the same reason as in Get: filling takes the write
            // lock.
            FillTypeCache();

            _cacheLock.EnterReadLock();
            try
            {
                var itemLookup = new Dictionary<int, T>();

                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = sqlConn;

                        sqlCmd.CommandType = CommandType.Text;

                        if (wildcardPrefix)
                            query = string.Format("%{0}", query);

                        if (wildcardSuffix)
                            query = string.Format("{0}%", query);

                        sqlCmd.Parameters.Add(
                            new SQLiteParameter(
                                "@query",
                                query
                            )
                        );

                        string limitText = string.Empty;

                        // SQL Compact doesn't accept LIMIT () with nothing inside the parentheses.
                        if (maxResults == 0)
                        {
                            limitText = "select \n";
                        }
                        else
                        {
                            limitText = "select \n";
                        }

                        // The inner select gathers the item ids of matching field rows and becomes
                        // the derived table a in the outer statement.
                        limitText += string.Format(@"
                            itf.{0}
                        from
                            {1} itf
                        ", Schema.ItemField_tbl.Columns.ItemId, Schema.ItemField_tbl.Name);

                        // Item_tbl is joined into the inner select only when a type filter needs
                        // i.typeId.
                        if (itemTypes != null)
                        {
                            limitText += string.Format(@"
                            inner join {0} i on itf.{1} = i.{1}", Schema.Item_tbl.Name, Schema.ItemField_tbl.Columns.ItemId);
                        }

                        limitText += string.Format(@"
                        where
                            itf.{0} like @query", Schema.ItemField_tbl.Columns.PropertyValueAsString);

                        if (propertyNames != null)
                        {
                            var nameParams = new List<string>();
                            foreach (var propertyName in propertyNames)
                            {
                                // Each property name gets its own numbered parameter
                                // (@propertyName0, @propertyName1 and so on), so names are never
                                // spliced into the SQL. An empty list gives "in ()", which matches
                                // nothing in SQLite.
                                var param = string.Format("@propertyName{0}", nameParams.Count);
                                nameParams.Add(param);
                                sqlCmd.Parameters.Add(new SQLiteParameter(param, propertyName));
                            }

                            var names = string.Join(",", nameParams);
                            limitText += string.Format(@"
                            and itf.{0} in ({1})", Schema.ItemField_tbl.Columns.PropertyName, names);
                        }

                        if (itemTypes != null)
                        {
                            var typeIds = string.Join(",", itemTypes.Select(type => this.TypeCache[ReflectionCache.GetFullTypeName(type)].ToString()));
                            limitText += string.Format(@"
                            and i.{1} in ({0})", typeIds, Schema.Item_tbl.Columns.TypeId);
                        }

                        // Grouping by item id makes each item appear once, so the limit counts
                        // items: maxResults 10 keeps at most 10 items, however many of their
                        // fields match.
                        limitText += string.Format(@"
                        group by itf.{0}", Schema.ItemField_tbl.Columns.ItemId);

                        limitText += string.Format(@"
                        limit ({0})", maxResults > 0 ? maxResults : -1);

                        // The outer statement returns every field of each matched item. It joins
                        // them to the item row for typeId, hasSubItems and hasBinaryFields, and to
                        // the ItemTree_tbl rows where the item is the child, so an item with no
                        // such row is left out.
                        var commandText = string.Format(@"
                        select
                        i.{4}, i.{5}, i.{9}, itf.*, pcr.*
                        from
                        (
                            {10}
                        ) a
                        inner join {2} i on a.{3} = i.{3}
                        inner join {0} itf on itf.{3} = i.{3}
                        inner join {7} pcr on pcr.{8} = i.{3}",
                            // 0
                            Schema.ItemField_tbl.Name,

                            // 1
                            Schema.ItemField_tbl.Columns.PropertyValueAsString,

                            // 2
                            Schema.Item_tbl.Name,

                            // 3
                            Schema.Item_tbl.Columns.ItemId,

                            // 4
                            Schema.Item_tbl.Columns.TypeId,

                            // 5
                            Schema.Item_tbl.Columns.HasSubItems,

                            // 6
                            Schema.ItemTree_tbl.Columns.PropertyName,

                            // 7
                            Schema.ItemTree_tbl.Name,

                            // 8
                            Schema.ItemTree_tbl.Columns.ChildItemId,

                            // 9
                            Schema.Item_tbl.Columns.HasBinaryFields,

                            // 10
                            limitText
                        );

                        sqlCmd.CommandText = commandText;


                        using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                int itemId = reader.GetInt32(reader.GetOrdinal(Schema.ItemField_tbl.Columns.ItemId));

                                // The first row of an item creates the item from its stored type,
                                // and each row then adds one field.
                                if (!itemLookup.ContainsKey(itemId))
                                {
                                    T item = (T)ReflectionCache.GetNewObject(this.TypeCache[reader.GetInt16(reader.GetOrdinal(Schema.Item_tbl.Columns.TypeId))]);
                                    item.CacheParent = this;

                                    item.Populate(reader);
                                    itemLookup.Add(itemId, item);
                                }

                                Field field = ReflectionCache.GetNewObject<Field>();
                                field.CacheParent = this;
                                field.ItemParent = itemLookup[itemId];

                                field.Populate(reader);

                                itemLookup[itemId].SetField(field);
                            }
                        }

                        // Binary rows are read only for items whose HasBinaryFields is set.
                        if (itemLookup.Any(kvp => kvp.Value.HasBinaryFields))
                        {
                            var itemIds = string.Join<int>(",", itemLookup.Where(kvp => kvp.Value.HasBinaryFields).Select(kvp => kvp.Key));
                            if (itemIds.Length > 0)
                            {
                                if (includeBinaryFields)
                                {
                                    sqlCmd.CommandText = string.Format(
                                            "select ibf.* from {0} ibf where ibf.{1} in ({2});",
                                            Schema.ItemBinaryField_tbl.Name, Schema.ItemBinaryField_tbl.Columns.ItemId, itemIds);

                                    using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            BinaryField field = ReflectionCache.GetNewObject<BinaryField>();
                                            field.CacheParent = this;

                                            // The owner is looked up after Populate, because the
                                            // key is the field's own ItemId, which Populate fills
                                            // in.
                                            field.Populate(reader, binaryFields: true);
                                            field.ItemParent = itemLookup[field.ItemId];
                                            itemLookup[field.ItemId].SetField(field);
                                        }
                                    }
                                }
                                else
                                {
                                    sqlCmd.CommandText = string.Format(
                                            "select {2}, {1}, {3} from {0} ibf where ibf.{1} in ({4})",
                                            Schema.ItemBinaryField_tbl.Name, Schema.ItemBinaryField_tbl.Columns.ItemId, Schema.ItemBinaryField_tbl.Columns.ItemBinaryFieldId, Schema.ItemBinaryField_tbl.Columns.PropertyName, itemIds
                                        );

                                    using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            BinaryField field = ReflectionCache.GetNewObject<BinaryField>();
                                            field.Populate(reader, binaryFields: false);
                                            field.CacheParent = this;

                                            field.ItemParent = itemLookup[field.ItemId];
                                            itemLookup[field.ItemId].SetField(field);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The dictionary's values are returned after the command is disposed; the
                    // fields are already attached by then.
                    return itemLookup.Values;
                }
            }
            finally
            {
                _cacheLock.ExitReadLock();
            }
        }

        public virtual IEnumerable<T> QueryItems<T>(IEnumerable<string> queries, int maxResults = 0, IEnumerable<Type> itemTypes = null, bool includeBinaryFields = false, bool wildcardPrefix = true, bool wildcardSuffix = true, IEnumerable<string> propertyNames = null) where T : CacheItemBase
        {
            FillTypeCache();

            _cacheLock.EnterReadLock();
            try
            {
                var itemLookup = new Dictionary<int, T>();

                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = sqlConn;

                        sqlCmd.CommandType = CommandType.Text;

                        List<string> parameters = new List<string>();

                        // The prefix wildcard is added to the raw pattern and the suffix to the
                        // result, so "ab" with both flags becomes "%ab%".
                        foreach (var query in queries)
                        {
                            var _query = query;
                            if (wildcardPrefix)
                                _query = string.Format("%{0}", query);

                            if (wildcardSuffix)
                                _query = string.Format("{0}%", _query);
                            parameters.Add(_query);
                        }

                        // Each pattern is bound as its own parameter and matched with LIKE, so a
                        // field matches if any one pattern matches.
                        for (int n = 0; n < parameters.Count; n++)
                            sqlCmd.Parameters.Add(new SQLiteParameter("@query" + n, parameters[n]));

                        string limitText = string.Empty;

                        // SQL Compact doesn't accept LIMIT () with nothing inside the parentheses.
                        if (maxResults == 0)
                        {
                            limitText = "select \n";
                        }
                        else
                        {
                            limitText = "select \n";
                        }

                        limitText += string.Format(@"
                            itf.{0}
                        from
                            {1} itf
                        ", Schema.ItemField_tbl.Columns.ItemId, Schema.ItemField_tbl.Name, maxResults);

                        if (itemTypes != null)
                        {
                            limitText += string.Format(@"
                            inner join {0} i on itf.{1} = i.{1}", Schema.Item_tbl.Name, Schema.ItemField_tbl.Columns.ItemId);
                        }

                        // The or-list is bracketed so that the property-name and type conditions
                        // appended after it apply to every pattern.
                        limitText += string.Format(@"
                        where
                            ({0})", string.Join(" or ", parameters.Select((_, n) => string.Format("itf.{0} like @query{1}", Schema.ItemField_tbl.Columns.PropertyValueAsString, n))));

                        if (propertyNames != null)
                        {
                            var nameParams = new List<string>();
                            foreach (var propertyName in propertyNames)
                            {
                                var param = string.Format("@propertyName{0}", nameParams.Count);
                                nameParams.Add(param);
                                sqlCmd.Parameters.Add(new SQLiteParameter(param, propertyName));
                            }

                            var names = string.Join(",", nameParams);
                            limitText += string.Format(@"
                            and itf.{0} in ({1})", Schema.ItemField_tbl.Columns.PropertyName, names);
                        }

                        if (itemTypes != null)
                        {
                            var typeIds = string.Join(",", itemTypes.Select(type => this.TypeCache[ReflectionCache.GetFullTypeName(type)].ToString()));
                            limitText += string.Format(@"
                            and i.{1} in ({0})", typeIds, Schema.Item_tbl.Columns.TypeId);
                        }

                        // Grouping and limit work as in the single-pattern form: at most
                        // maxResults items, or no limit when maxResults is 0.
                        limitText += string.Format(@"
                        group by itf.{0}
                        limit ({1})", Schema.ItemField_tbl.Columns.ItemId, maxResults > 0 ? maxResults : -1);

                        var commandText = string.Format(@"
                        select
                        i.{4}, i.{5}, i.{9}, itf.*, pcr.*
                        from
                        (
                            {10}
                        ) a
                        inner join {2} i on a.{3} = i.{3}
                        inner join {0} itf on itf.{3} = i.{3}
                        inner join {7} pcr on pcr.{8} = i.{3}",
                            // 0
                            Schema.ItemField_tbl.Name,

                            // 1
                            Schema.ItemField_tbl.Columns.PropertyValueAsString,

                            // 2
                            Schema.Item_tbl.Name,

                            // 3
                            Schema.Item_tbl.Columns.ItemId,

                            // 4
                            Schema.Item_tbl.Columns.TypeId,

                            // 5
                            Schema.Item_tbl.Columns.HasSubItems,

                            // 6
                            Schema.ItemTree_tbl.Columns.PropertyName,

                            // 7
                            Schema.ItemTree_tbl.Name,

                            // 8
                            Schema.ItemTree_tbl.Columns.ChildItemId,

                            // 9
                            Schema.Item_tbl.Columns.HasBinaryFields,

                            // 10
                            limitText
                        );

                        sqlCmd.CommandText = commandText;

                        using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                int itemId = reader.GetInt32(reader.GetOrdinal(Schema.ItemField_tbl.Columns.ItemId));

                                if (!itemLookup.ContainsKey(itemId))
                                {
                                    T item = (T)ReflectionCache.GetNewObject(this.TypeCache[reader.GetInt16(reader.GetOrdinal(Schema.Item_tbl.Columns.TypeId))]);
                                    item.CacheParent = this;

                                    item.Populate(reader);
                                    itemLookup.Add(itemId, item);
                                }

                                Field field = ReflectionCache.GetNewObject<Field>();
                                field.CacheParent = this;
                                field.ItemParent = itemLookup[itemId];

                                field.Populate(reader);

                                itemLookup[itemId].SetField(field);
                            }
                        }

                        if (itemLookup.Any(kvp => kvp.Value.HasBinaryFields))
                        {
                            var itemIds = string.Join<int>(",", itemLookup.Where(kvp => kvp.Value.HasBinaryFields).Select(kvp => kvp.Key));
                            if (itemIds.Length > 0)
                            {
                                if (includeBinaryFields)
                                {
                                    sqlCmd.CommandText = string.Format(
                                            "select ibf.* from {0} ibf where ibf.{1} in ({2});",
                                            Schema.ItemBinaryField_tbl.Name, Schema.ItemBinaryField_tbl.Columns.ItemId, itemIds);
                                    using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            BinaryField field = ReflectionCache.GetNewObject<BinaryField>();
                                            field.CacheParent = this;

                                            field.Populate(reader, binaryFields: true);
                                            field.ItemParent = itemLookup[field.ItemId];
                                            itemLookup[field.ItemId].SetField(field);
                                        }
                                    }
                                }
                                else
                                {
                                    sqlCmd.CommandText = string.Format(
                                            "select {2}, {1}, {3} from {0} ibf where ibf.{1} in ({4})",
                                            Schema.ItemBinaryField_tbl.Name, Schema.ItemBinaryField_tbl.Columns.ItemId, Schema.ItemBinaryField_tbl.Columns.ItemBinaryFieldId, Schema.ItemBinaryField_tbl.Columns.PropertyName, itemIds
                                        );

                                    using (SQLiteDataReader reader = sqlCmd.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            BinaryField field = ReflectionCache.GetNewObject<BinaryField>();
                                            field.Populate(reader, binaryFields: false);
                                            field.CacheParent = this;

                                            field.ItemParent = itemLookup[field.ItemId];
                                            itemLookup[field.ItemId].SetField(field);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    return itemLookup.Values;
                }
            }
            finally
            {
                _cacheLock.ExitReadLock();
            }
        }

        #endregion

        /// <summary>
        /// Deletes the cache database file, if it exists.
        /// </summary>
        public void Purge()
        {
            // Deletes the database file without taking the lock, and leaves TypeCache holding its
            // entries.
            if (File.Exists(_dataPath))
                File.Delete( _dataPath );
        }

        /// <summary>
        /// Initializes a cache database for usage.  Calling this method on a previously
        /// initialized database clears all the existing data and resets the schema.
        /// </summary>
        public virtual void Initialize()
        {
            // Deletes the file and then builds a new one from the Schema declarations, so any
            // existing data is lost.
            Purge();
            CreateSchema();
        }

        /// <summary>
        /// Returns true for an initialized file whose first item, if there is one, loads without
        /// error. If loading throws, it tries TryUpgradeSchema once and loads again. False means
        /// the file is missing or unreadable, or its schema could not be upgraded.
        /// </summary>
        public virtual bool Verify()
        {
            if (IsInitialized)
            {
                // If the database has anything in it, verify that nothing throws.
                try
                {
                    // An empty cache passes without loading anything.
                    if (ItemCount > 0)
                    {
                        try
                        {
                            // Loading the first item runs the tree, field and binary queries, so a
                            // missing column in any of those tables shows up here.
                            _ = this[0];
                            return true;
                        }
                        catch
                        {
                            // We might be missing migration logic or things are actually corrupt (or both)
                            if (TryUpgradeSchema())
                            {
                                try
                                {
                                    _ = this[0];
                                    return true;
                                }
                                catch
                                {
                                    // couldn't upgrade schema
                                }
                            }

                            return false;
                        }

                    }
                    else
                    {
                        // no items, good to go.
                        return true;
                    }
                }
                catch (SQLiteException)
                {
                    // A SQLiteException from ItemCount, or one raised by the upgrade inside the
                    // inner catch, ends up here.
                    return false;
                }
            }
            else
                return false;
        }






        #region Helper Methods

        /// <summary>
        /// Clears all contents of this cache, but *does not* remove the database
        /// constructs.  This is mainly for testing purposes, but should work
        /// if we want it.
        /// </summary>
        public void Clear()
        {
            // Content tables are emptied, with ItemTree_tbl and Type_tbl, and TypeCache starts again
            // empty.
            _cacheLock.EnterWriteLock();
            try
            {
                // A new map is assigned rather than clearing the old one. FillTypeCache later
                // reloads it from Type_tbl, which the statements below empty.
                TypeCache = new BiDictionary<short, string>();

                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlTrans = sqlConn.BeginTransaction())
                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = sqlConn;

                        // The six deletes run as one command text inside one transaction, so
                        // either every table is emptied or none is. SchemaVersion_tbl is left
                        // untouched.
                        string output = string.Format(@"
                    delete from {0};
                    delete from {1};
                    delete from {2};
                    delete from {3};
                    delete from {4};
                    delete from {5};
                    ",
                        Schema.ItemBinaryField_tbl.Name,
                        Schema.Search_Field_QGram_tbl.Name,
                        Schema.ItemField_tbl.Name,
                        Schema.Item_tbl.Name,
                        Schema.Type_tbl.Name,
                        Schema.ItemTree_tbl.Name);

                        sqlCmd.CommandText = output;
                        sqlCmd.CommandType = CommandType.Text;

                        sqlCmd.ExecuteNonQuery();

                        sqlTrans.Commit();
                    }
                }
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Executes a non query against the underlying database.  This is exposed for
        /// testing usage, and probably shouldn't be recommended for general purposes.
        /// </summary>
        public bool ExecuteNonQuery(string query)
        {
            // Runs arbitrary SQL in its own transaction under the write lock and reports whether
            // it succeeded. Any SQLiteException returns false, and the transaction is disposed
            // without commit, which discards its changes. Other exceptions propagate.
            _cacheLock.EnterWriteLock();
            try
            {
                // The loop body runs once: it either breaks after the commit or returns false.
                while(true)
                {
                    try
                    {
                        using (var sqlConn = new SQLiteConnection(ConnectionString))
                        {
                            sqlConn.Open();

                            using ( var sqlTrans = sqlConn.BeginTransaction() )
                            using (var sqlCmd = new SQLiteCommand())
                            {
                                sqlCmd.Connection = sqlConn;

                                sqlCmd.CommandType = CommandType.Text;
                                sqlCmd.CommandText = query;

                                sqlCmd.ExecuteNonQuery();
                                sqlTrans.Commit( );
                            }
                        }

                        break;
                    }
                    catch ( SQLiteException )
                    {
                        return false;
                    }
                }
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }

            return true;
        }

        /// <summary>
        /// Executes a scalar query against the underlying database.  This is exposed for
        /// testing usage, and probably shouldn't be recommended for general purposes.
        /// </summary>
        public object ExecuteScalar(string query)
        {
            // Runs arbitrary SQL under the write lock, outside any transaction, and returns the
            // first column of the first row. A SQLiteException gives null, which callers cannot
            // tell apart from a query that returned no row.
            _cacheLock.EnterWriteLock();
            try
            {
                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = sqlConn;

                        sqlCmd.CommandType = CommandType.Text;
                        sqlCmd.CommandText = query;

                        return sqlCmd.ExecuteScalar();
                    }
                }
            }
            catch (SQLiteException)
            {
                return null;
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Builds every table from the attributes on Schema's nested classes, in one transaction
        /// together with the version row, so a failure leaves no partial set of tables. Indexes are
        /// not created here: AddIndexesFor creates them after the first bulk insert into a table.
        /// </summary>
        protected void CreateSchema()
        {
            _cacheLock.EnterWriteLock();
            try
            {
                var cacheType = typeof(Schema);

                using (var dataConn = new SQLiteConnection(ConnectionString))
                {
                    dataConn.Open();

                    using (var sqlTrans = dataConn.BeginTransaction())
                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = dataConn;

                        sqlCmd.CommandType = CommandType.Text;

                        // Each nested type must carry a SchemaTable attribute. Its columns come
                        // from SchemaColumn attributes, and SchemaPrimaryKey and SchemaForeignKey
                        // attributes add the optional clauses.
                        foreach (var nestedType in cacheType.GetNestedTypes())
                        {
                            // Create a schema object that includes the full table schema (standard, primary keys, etc)
                            var schemaTable = nestedType.GetCustomAttributes(true).Where(f => f is SchemaTable).FirstOrDefault() as SchemaTable;
                            var schemaColumns = nestedType.GetCustomAttributes(true).Where(f => f is SchemaColumn).Select(f => f as SchemaColumn);
                            var schemaPrimaryKey = nestedType.GetCustomAttributes(true).Where(f => f is SchemaPrimaryKey).FirstOrDefault() as SchemaPrimaryKey;

                            // Standard creates
                            var stringBuilder = new StringBuilder();
                            stringBuilder.AppendFormat("create table {0} (", schemaTable.Name);

                            var first = true;
                            foreach (var col in schemaColumns)
                            {
                                // Each column becomes "name type", plus "(size)" when Size is
                                // non-zero and "not null" when nulls are disallowed, with a comma
                                // before every column but the first. If the attributes come back
                                // in declared order, Type_tbl gives "create table Type_tbl (
                                // TypeId SmallInt not null, TypeName NVarChar(255) not null,
                                // PRIMARY KEY (TypeId));", spacing aside.
                                if (col.Size == 0)
                                    stringBuilder.AppendFormat("{3} {0} {1} {2}", col.Name, col.Type, col.AllowNulls ? string.Empty : "not null", first ? "" : ",");
                                else
                                    stringBuilder.AppendFormat("{4} {0} {1}({2}) {3}", col.Name, col.Type, col.Size, col.AllowNulls ? string.Empty : "not null", first ? "" : ",");

                                first = false;
                            }

                            // Primary keys
                            if (schemaPrimaryKey != null)
                                stringBuilder.AppendFormat(", PRIMARY KEY ({0})", string.Join(",", schemaPrimaryKey.Columns));

                            // foreign key creates
                            var foreignKeys = nestedType.GetCustomAttributes(true).Where(f => f is SchemaForeignKey).Select(f => f as SchemaForeignKey);

                            if (foreignKeys != null && foreignKeys.Any())
                            {
                                foreach (var fk in foreignKeys)
                                {
                                    stringBuilder.AppendFormat(", FOREIGN KEY ({0}) references {1}({2})", fk.Column, fk.ReferencedTable, fk.ReferencedColumn);
                                }
                            }

                            // finish the statement
                            stringBuilder.Append(");");

                            sqlCmd.CommandText = stringBuilder.ToString();
                            sqlCmd.ExecuteNonQuery();
                        }


                        // Now, set the version
                        sqlCmd.CommandType = CommandType.Text;
                        // The version row is written in the same transaction as the tables.
                        sqlCmd.CommandText = string.Format("insert into {0} ({1}) values ({2})",
                            Schema.SchemaVersion_tbl.Name, Schema.SchemaVersion_tbl.Columns.Version, SchemaVersion);

                        sqlCmd.ExecuteNonQuery();

                        sqlTrans.Commit();
                    }
                }
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Upgrades a version 1.0 file by adding the queryable column and changing the stored
        /// version to SchemaVersion. Any other stored version returns false without changes. These
        /// statements run without a transaction of their own.
        /// </summary>
        protected bool TryUpgradeSchema()
        {
            _cacheLock.EnterWriteLock();
            try
            {
                using (var sqlConn = new SQLiteConnection(ConnectionString))
                {
                    sqlConn.Open();

                    using (var sqlCmd = new SQLiteCommand())
                    {
                        sqlCmd.Connection = sqlConn;

                        sqlCmd.CommandType = CommandType.Text;
                        sqlCmd.CommandText = string.Format("select {1} from {0};", Schema.SchemaVersion_tbl.Name, Schema.SchemaVersion_tbl.Columns.Version);

                        var result = sqlCmd.ExecuteScalar();
                        if (result.ToString() == "1.0")
                        {
                            // SqlDbType.Bit formats as "Bit", so the column is added as "queryable
                            // Bit not null default 0", and existing rows read 0.
                            sqlCmd.CommandText = string.Format("alter table {0} add column {1} {2} not null default 0", Schema.ItemField_tbl.Name, Schema.ItemField_tbl.Columns.Queryable, SqlDbType.Bit);
                            sqlCmd.ExecuteNonQuery();

                            sqlCmd.CommandText = string.Format("update {0} set {1} = {2} where {3} = 1.0",
                                Schema.SchemaVersion_tbl.Name, Schema.SchemaVersion_tbl.Columns.Version, SchemaVersion, Schema.SchemaVersion_tbl.Columns.Version);
                            sqlCmd.ExecuteNonQuery();

                            return true;
                        }
                        else
                        {
                            // not yet able to perform this schema version upgrade.
                            return false;
                        }
                    }
                }
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }
        }


        /// <summary>
        /// Drops the indexes that Schema declares for tableName, under the write lock and through
        /// the caller's command, so the drops belong to the caller's transaction.
        /// </summary>
        protected void DropIndexesFor( string tableName, SQLiteCommand cmd )
        {
            var cacheType = typeof( Schema );

            _cacheLock.EnterWriteLock( );
            try
            {
                // Picks the nested type whose SchemaTable name equals tableName exactly, and takes
                // its SchemaIndex attributes.
                var deleteableIndexes = cacheType.GetNestedTypes( ).Where( t => t.GetCustomAttributes( false ).Where( obj => obj is SchemaTable && ( (SchemaTable)obj ).Name == tableName ).Count( ) != 0 ).FirstOrDefault( ).GetCustomAttributes( true ).Where( f => f is SchemaIndex ).Select( f => f as SchemaIndex );
                if ( deleteableIndexes != null && deleteableIndexes.Any( ) )
                {
                    cmd.CommandType = CommandType.Text;
                    foreach ( var index in deleteableIndexes )
                    {
                        // An index that does not exist yet, as before the first insert, lands in
                        // the empty catch.
                        cmd.CommandText = string.Format( "drop index [{1}]", tableName, index.Name );
                        cmd.ExecuteNonQuery( );
                    }
                }
            }
            catch ( SQLiteException )
            {
            }
            finally
            {
                _cacheLock.ExitWriteLock( );
            }
        }

        /// <summary>
        /// Recreates the declared indexes after a bulk insert, once DropIndexesFor has dropped them.
        /// No error is caught here.
        /// </summary>
        protected void AddIndexesFor( string tableName, SQLiteCommand cmd )
        {
            _cacheLock.EnterWriteLock( );
            try
            {
                // Finds the nested Schema type for tableName the same way DropIndexesFor does.
                var typeRepresentingSchemaTable = typeof( Schema ).GetNestedTypes( ).Where( t => t.GetCustomAttributes( false ).Where( obj => obj is SchemaTable && ( (SchemaTable)obj ).Name == tableName ).Count( ) != 0 ).FirstOrDefault( );

                var schemaTable = typeRepresentingSchemaTable.GetCustomAttributes( true ).Where( f => f is SchemaTable ).FirstOrDefault( ) as SchemaTable;
                var indexes = typeRepresentingSchemaTable.GetCustomAttributes( true ).Where( f => f is SchemaIndex ).Select( f => f as SchemaIndex );
                if ( indexes != null && indexes.Any( ) )
                {
                    cmd.CommandType = CommandType.Text;
                    foreach ( var index in indexes )
                    {
                        // For example, ItemField_tbl's composite index becomes "create index
                        // IX_ItemField_tbl_ItemId_ItemFieldId on
                        // ItemField_tbl(itemId,itemFieldId)".
                        cmd.CommandText = string.Format( "create index {0} on {1}({2})", index.Name, schemaTable.Name, string.Join( ",", index.Columns ) );
                        cmd.ExecuteNonQuery( );
                    }
                }
            }
            finally
            {
                _cacheLock.ExitWriteLock( );
            }
        }

        /// <summary>
        /// Takes the write lock and then calls Get, which relies on the recursive policy. An item
        /// with id 0 throws; a SQLiteException rolls back the transaction and is thrown on.
        /// </summary>
        protected void ModifyIndividualItem( CacheItemBase item )
        {
            _cacheLock.EnterWriteLock( );
            try
            {
                if ( item.ItemId == 0 )
                    throw new ArgumentException( "Provided item does not have an 'ItemId', Modify() fails." );

                // Type names are registered first, in a committed transaction of their own, so
                // TypeCache holds ids for the item's type name and its fields' type names before
                // any row is written.
                this.PrepareNewTypes( new List<CacheItemBase>( )
				{
					item
				} );

                // The stored version is read while the write lock is held. The recursive policy
                // allows Get's read lock, and Get's FillTypeCache returns at once because the
                // write lock is held.
                var existingItem = Get( item.ItemId );

                using ( var sqlConn = new SQLiteConnection( ConnectionString ) )
                using ( var sqlCmd = new SQLiteCommand( ) )
                {
                    sqlConn.Open( );

                    // The transaction is attached to the command explicitly, and every statement
                    // below runs through that command.
                    SQLiteTransaction sqlTrans = sqlConn.BeginTransaction( );
                    sqlCmd.Connection = sqlConn;
                    sqlCmd.Transaction = sqlTrans;
                    sqlCmd.Parameters.Add( new SQLiteParameter( "@itemId", item.ItemId ) );

                    try
                    {
                        // As part of this, update the item hasSubItems and hasBinary fields attributes.
                        sqlCmd.CommandType = CommandType.Text;
                        // The two flags are formatted into the SQL as 1 or 0, while the id is
                        // bound as @itemId.
                        sqlCmd.CommandText = string.Format( "update {0} set {1} = {2}, {3} = {4} where {5} = @itemId", Schema.Item_tbl.Name, Schema.Item_tbl.Columns.HasSubItems, item.HasSubItems ? 1 : 0, Schema.Item_tbl.Columns.HasBinaryFields, item.HasBinaryFields ? 1 : 0, Schema.Item_tbl.Columns.ItemId );
                        sqlCmd.ExecuteNonQuery( );

                        /*
                         * Compare the existing fields to the new item's fields, and determine the following items:
                         * 
                         * New Item fields: item exists in new item update object, but does not exist in the old item object.
                         * Mutated Item fields: item exists in the new item update object, but has changed from the old item object
                         * Removed Item fields: Any items that the old item has, but the new item does not.
                         */
                        var newFields = new LinkedList<Field>( );
                        var mutatedFields = new LinkedList<Field>( );
                        var removedFields = new LinkedList<Field>( );

                        // Check for new or mutaed item fields
                        foreach ( var field in item.Fields )
                        {
                            // Fields are matched by ItemFieldId. A match that is not Equals counts
                            // as changed, and a field with no stored match counts as new.
                            var existingField = existingItem.Fields.Where( f2 => f2.ItemFieldId == field.ItemFieldId ).FirstOrDefault( );
                            if ( existingField != null )
                            {
                                if ( !field.Equals( existingField ) )
                                    mutatedFields.AddLast( field );
                            }
                            else
                            {
                                newFields.AddLast( field );
                            }
                        }

                        // Check for removed item fields.
                        foreach ( var field in existingItem.Fields )
                        {
                            // Stored fields that the new item no longer has, according to
                            // HasField, are collected for deletion.
                            if ( !item.HasField( field ) )
                            {
                                removedFields.AddLast( field );
                            }
                        }

                        // new fields, insert item's id and fetch the next available item id.
                        var currentMaxId = 0;
                        if ( newFields.Count != 0 )
                        {
                            sqlCmd.CommandText = string.Format( "select ({0} + 1) from {1} order by {0} desc limit (1);", Schema.ItemField_tbl.Columns.ItemFieldId, Schema.ItemField_tbl.Name );
                            sqlCmd.CommandType = CommandType.Text;
                            var result = sqlCmd.ExecuteScalar( );
                            // New field ids continue from the table's maximum: if ItemField_tbl's
                            // highest id is 41, two new fields get 42 and 43. An empty table gives
                            // no row, and numbering starts at 1.
                            currentMaxId = result == null ? 1 : (int)(long)result;

                            sqlCmd.CommandText = string.Format( "SELECT * FROM {0}", Schema.ItemField_tbl.Name );
                            sqlCmd.CommandType = CommandType.Text;

                            using ( var sqlAdap = new SQLiteDataAdapter( sqlCmd ) )
                            using ( var sqlBuilder = new SQLiteCommandBuilder( sqlAdap ) )
                            using ( var dataSet = new DataSet( ) )
                            {
                                // Fill loads the whole table, and Update afterwards writes only
                                // the rows added to the DataSet.
                                sqlAdap.Fill( dataSet );

                                foreach ( var field in newFields )
                                {
                                    DataRow row = dataSet.Tables[0].NewRow( );
                                    field.ItemFieldId = currentMaxId;
                                    field.ItemId = item.ItemId;

                                    field.SetRecord( row );
                                    dataSet.Tables[0].Rows.Add( row );
                                    currentMaxId++;
                                }

                                sqlBuilder.GetInsertCommand( );

                                sqlAdap.Update( dataSet );
                            }

                            // Add qgrams for each new field (after inserting them into the table)
                            sqlCmd.CommandText = string.Format( "SELECT * FROM {0}", Schema.Search_Field_QGram_tbl.Name );
                            using ( var sqlAdap = new SQLiteDataAdapter( sqlCmd ) )
                            using ( var sqlBuilder = new SQLiteCommandBuilder( sqlAdap ) )
                            using ( var dataSet = new DataSet( ) )
                            {
                                sqlAdap.Fill( dataSet );

                                // Grams are inserted after the field rows, so they refer to ids
                                // that already exist. Only searchable new fields get grams.
                                foreach ( var field in newFields.Where( f => f.Searchable ) )
                                {
                                    GramUtil gramUtil = new GramUtil( field.PropertyValueAsString );
                                    foreach ( var gram in gramUtil.GetGrams( ) )
                                    {
                                        DataRow row = dataSet.Tables[0].NewRow( );
                                        row["itemFieldId"] = field.ItemFieldId;
                                        row["gram"] = gram.Gram;
                                        row["count"] = (short)gram.Count;

                                        dataSet.Tables[0].Rows.Add( row );
                                    }
                                }

                                sqlBuilder.GetInsertCommand( );
                                sqlAdap.Update( dataSet );
                            }
                        }

                        // Mutate any items that exist already
                        if ( mutatedFields.Count != 0 )
                        {
                            sqlCmd.CommandText = string.Format( "SELECT * FROM {0}", Schema.ItemField_tbl.Name );
                            sqlCmd.CommandType = CommandType.Text;

                            using ( var sqlAdap = new SQLiteDataAdapter( sqlCmd ) )
                            using ( var sqlBuilder = new SQLiteCommandBuilder( sqlAdap ) )
                            using ( var dataSet = new DataSet( ) )
                            {
                                // AddWithKey makes Fill load the primary key, which Rows.Find
                                // below needs. The whole table is read even when only one field
                                // changed.
                                sqlAdap.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                                sqlAdap.Fill( dataSet );
                                List<DataRow> updateRows = new List<DataRow>( );

                                foreach ( var field in mutatedFields )
                                {
                                    // Rows.Find uses the primary key, which the adapter loads
                                    // along with the rows.
                                    var row = dataSet.Tables[0].Rows.Find( field.ItemFieldId );

                                    if ( row != null )
                                    {
                                        field.SetRecord( row );
                                        updateRows.Add( row );
                                    }
                                }

                                // Only the rows changed through SetRecord are passed to Update, so
                                // only those are written back.
                                sqlAdap.Update( updateRows.ToArray( ) );
                            }

                            // The old grams of changed searchable fields are deleted, and new ones
                            // are built from the current text. The delete has to come first: gram
                            // rows have no key, so otherwise the old grams would stay beside the
                            // new ones.
                            string searchableFieldIds = string.Join( ",", mutatedFields.Where( f => f.Searchable ).Select( f => f.ItemFieldId.ToString( ) ) );
                            if ( searchableFieldIds.Length > 0 )
                            {
                                // Remove qgrams for each mutated field that is searchable (after updating them into the table)
                                sqlCmd.CommandText = string.Format( "delete from {1} where {2} in ({0})", searchableFieldIds, Schema.Search_Field_QGram_tbl.Name, Schema.Search_Field_QGram_tbl.Columns.ItemFieldId );
                                sqlCmd.CommandType = CommandType.Text;
                                sqlCmd.ExecuteNonQuery( );

                                // Build up a set of qgram dataset records, and insert them.
                                sqlCmd.CommandText = string.Format( "SELECT * FROM {0}", Schema.Search_Field_QGram_tbl.Name );
                                sqlCmd.CommandType = CommandType.Text;

                                using ( var sqlAdap = new SQLiteDataAdapter( sqlCmd ) )
                                using ( var sqlBuilder = new SQLiteCommandBuilder( sqlAdap ) )
                                using ( var dataSet = new DataSet( ) )
                                {
                                    sqlAdap.Fill( dataSet );

                                    foreach ( var field in mutatedFields.Where( f => f.Searchable ) )
                                    {
                                        GramUtil gramUtil = new GramUtil( field.PropertyValueAsString );
                                        foreach ( var gram in gramUtil.GetGrams( ) )
                                        {
                                            DataRow row = dataSet.Tables[0].NewRow( );
                                            row["itemFieldId"] = field.ItemFieldId;
                                            row["gram"] = gram.Gram;
                                            row["count"] = (short)gram.Count;

                                            dataSet.Tables[0].Rows.Add( row );
                                        }
                                    }

                                    sqlBuilder.GetInsertCommand( );
                                    sqlAdap.Update( dataSet );
                                }
                            }
                        }

                        // Remove any that need deletion
                        if ( removedFields.Any( ) )
                        {
                            // Removed fields lose their grams first and their field rows second,
                            // both matched by ItemFieldId.
                            var itemsToRemove = string.Join( ",", removedFields.Select( f => f.ItemFieldId.ToString( ) ) );

                            sqlCmd.CommandText = string.Format( "delete from {1} where {2} in ({0});", itemsToRemove, Schema.Search_Field_QGram_tbl.Name, Schema.Search_Field_QGram_tbl.Columns.ItemFieldId );
                            sqlCmd.CommandType = CommandType.Text;
                            sqlCmd.ExecuteNonQuery( );
                            sqlCmd.CommandText = string.Format( "delete from {1} where {2} in ({0});", itemsToRemove, Schema.ItemField_tbl.Name, Schema.ItemField_tbl.Columns.ItemFieldId );
                            sqlCmd.ExecuteNonQuery( );
                        }

                        /*
                         * Compare the existing binary fields to the new binary fields.
                         */
                        var newBinaryFields = new LinkedList<BinaryField>( );
                        var mutatedBinaryFields = new LinkedList<BinaryField>( );
                        var removedBinaryFields = new LinkedList<BinaryField>( );

                        // Check for new or mutaed item fields
                        foreach ( BinaryField binaryField in item.BinaryFields )
                        {
                            var existingBinary = existingItem.BinaryFields.Where( bfield => bfield.ItemFieldId == binaryField.ItemFieldId ).FirstOrDefault( );
                            if ( existingBinary != null )
                            {
                                // A binary field counts as changed when its new content is
                                // non-empty and not Equals the stored value. Equals on arrays
                                // compares references, so a new array counts as changed even if
                                // its bytes are the same, while an empty array leaves the stored
                                // content as it is.
                                if ( ( (byte[])binaryField.PropertyValue ).Length != 0 && !binaryField.PropertyValue.Equals( existingBinary.PropertyValue ) )
                                    mutatedBinaryFields.AddLast( binaryField );
                            }
                            else
                            {
                                newBinaryFields.AddLast( binaryField );
                            }
                        }

                        // Check for removed binary fields
                        foreach ( BinaryField binaryField in existingItem.BinaryFields )
                        {
                            // Stored binary fields whose id the new item no longer has are
                            // removed.
                            if ( !item.BinaryFields.Exists( f => f.ItemFieldId == binaryField.ItemFieldId ) )
                            {
                                removedBinaryFields.AddLast( binaryField );
                            }
                        }

                        // new fields, insert item's id and fetch the next available item id.
                        if ( newBinaryFields.Count != 0 )
                        {
                            sqlCmd.CommandText = string.Format( "select ({0} + 1) from {1} order by {0} desc limit (1);", Schema.ItemBinaryField_tbl.Columns.ItemBinaryFieldId, Schema.ItemBinaryField_tbl.Name );
                            sqlCmd.CommandType = CommandType.Text;
                            var result = sqlCmd.ExecuteScalar( );
                            // Binary ids continue from ItemBinaryField_tbl's maximum, the same way
                            // field ids do.
                            var binaryMaxId = result == null ? 1 : (int)(long)result;

                            sqlCmd.CommandText = string.Format( "SELECT * FROM {0}", Schema.ItemBinaryField_tbl.Name );
                            sqlCmd.CommandType = CommandType.Text;

                            using ( var sqlAdap = new SQLiteDataAdapter( sqlCmd ) )
                            using ( var sqlBuilder = new SQLiteCommandBuilder( sqlAdap ) )
                            using ( var dataSet = new DataSet( ) )
                            {
                                sqlAdap.Fill( dataSet );

                                foreach ( BinaryField field in newBinaryFields )
                                {
                                    DataRow row = dataSet.Tables[0].NewRow( );
                                    field.ItemFieldId = binaryMaxId;
                                    field.ItemId = item.ItemId;

                                    field.SetRecord( row );
                                    dataSet.Tables[0].Rows.Add( row );
                                    binaryMaxId++;
                                }

                                sqlBuilder.GetInsertCommand( );
                                sqlAdap.Update( dataSet );
                            }
                        }

                        // Mutate any items that exist already
                        if ( mutatedBinaryFields.Count != 0 )
                        {
                            sqlCmd.CommandText = string.Format( "SELECT * FROM {0}", Schema.ItemBinaryField_tbl.Name );
                            sqlCmd.CommandType = CommandType.Text;

                            using ( var sqlAdap = new SQLiteDataAdapter( sqlCmd ) )
                            using ( var sqlBuilder = new SQLiteCommandBuilder( sqlAdap ) )
                            using ( var dataSet = new DataSet( ) )
                            {
                                sqlAdap.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                                sqlAdap.Fill( dataSet );
                                List<DataRow> updateRows = new List<DataRow>( );

                                foreach ( var field in mutatedBinaryFields )
                                {
                                    var row = dataSet.Tables[0].Rows.Find( field.ItemFieldId );

                                    if ( row != null )
                                    {
                                        field.SetRecord( row );
                                        updateRows.Add( row );
                                    }
                                }

                                sqlAdap.Update( updateRows.ToArray( ) );
                            }
                        }

                        if ( removedBinaryFields.Count != 0 )
                        {
                            // The ids go into the IN list as quoted strings, e.g. '5','6'.
                            var binaryField = string.Join( ",", removedBinaryFields.Select( bf => "'" + bf.ItemFieldId.ToString( ) + "'" ) );

                            sqlCmd.CommandText = string.Format( "delete from {0} where {1} in ({2})", Schema.ItemBinaryField_tbl.Name, Schema.ItemBinaryField_tbl.Columns.ItemBinaryFieldId, binaryField );
                            sqlCmd.ExecuteNonQuery( );
                        }

                        // Commit is reached only after every statement above has succeeded.
                        sqlTrans.Commit( );

                        return;
                    }
                    catch ( SQLiteException )
                    {
                        // Only a SQLiteException rolls back here before being thrown again; other
                        // exceptions leave through the using blocks.
                        sqlTrans.Rollback( );

                        throw;
                    }
                }
            }
            finally
            {
                _cacheLock.ExitWriteLock( );
            }
        }

        /// <summary>
        /// Inserts the given items without their relationships, through the caller's command and
        /// transaction. Type names come first, then Item_tbl rows, then field rows, grams and
        /// binary field rows, each numbered from the current maximum. The new ids are written back
        /// into the objects, and callers build the relationship rows from them afterwards. The
        /// indexes on Item_tbl, ItemField_tbl and Search_Field_QGram_tbl are dropped around their
        /// inserts and rebuilt afterwards.
        /// </summary>
        protected void AddManyShallow( IEnumerable<CacheItemBase> allItems, SQLiteCommand cmd )
        {
            // An empty or null sequence returns before the pause or the lock.
            if ( allItems == null || !allItems.Any( ) )
            {
                return;
            }

            PauseIfNecessary( );
            _cacheLock.EnterWriteLock( );
            try
            {
                // We need to "prepare" all the new types for the items provided, to ensure we have type
                // ids for all the items we insert.  This is the most reasonable place to do this instead of
                // finer grained jobs within the below insertion operations (and a lot less complex), given
                // we already know all the items at this point in time.

                PrepareNewTypes( allItems, cmd );

                // Current max id for items.
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = string.Format( "select ({0} + 1) from {1} order by {0} desc limit (1);", Schema.Item_tbl.Columns.ItemId, Schema.Item_tbl.Name );
                var result = cmd.ExecuteScalar( );
                // If Item_tbl's highest id is 20, three flattened items get 21, 22 and 23 in list
                // order; an empty table starts at 1.
                var currentMaxId = result == null ? 1 : (int)(long)result;

                // The indexes are dropped before the bulk insert and rebuilt afterwards, so they
                // are not maintained row by row. Both steps run on the caller's command, inside
                // its transaction.
                DropIndexesFor( Schema.Item_tbl.Name, cmd );

                cmd.CommandType = CommandType.Text;
                cmd.CommandText = string.Format( "SELECT * FROM {0}", Schema.Item_tbl.Name );

                using ( var sqlAdap = new SQLiteDataAdapter( cmd ) )
                using ( var sqlBuilder = new SQLiteCommandBuilder( sqlAdap ) )
                using ( var dataSet = new DataSet( ) )
                {
                    sqlAdap.Fill( dataSet );

                    foreach ( CacheItemBase cib in allItems )
                    {
                        DataRow row = dataSet.Tables[0].NewRow( );
                        // The object's ItemId is overwritten with the new id, so an item that
                        // already had an id is stored as a new copy.
                        cib.ItemId = currentMaxId;
                        row["itemId"] = cib.ItemId;
                        // TypeCache must hold every item's type name at this point, which
                        // PrepareNewTypes above ensures.
                        row["typeId"] = this.TypeCache[cib.ReflectedTypeName];
                        row["hasSubItems"] = cib.HasSubItems;
                        row["hasBinaryFields"] = cib.HasBinaryFields;
                        dataSet.Tables[0].Rows.Add( row );
                        currentMaxId++;
                    }

                    sqlBuilder.GetInsertCommand( );
                    sqlAdap.Update( dataSet );
                }

                AddIndexesFor( Schema.Item_tbl.Name, cmd );

                // Current max id for item fields
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = string.Format( "select ({0} + 1) from {1} order by {0} desc limit (1);", Schema.ItemField_tbl.Columns.ItemFieldId, Schema.ItemField_tbl.Name );
                result = cmd.ExecuteScalar( );
                var itemFieldMaxId = result == null ? 1 : (int)(long)result;

                DropIndexesFor( Schema.ItemField_tbl.Name, cmd );
                cmd.CommandType = CommandType.Text;

                cmd.CommandText = string.Format( "SELECT * FROM {0}", Schema.ItemField_tbl.Name );

                using ( var sqlAdap = new SQLiteDataAdapter( cmd ) )
                using ( var sqlBuilder = new SQLiteCommandBuilder( sqlAdap ) )
                using ( var dataSet = new DataSet( ) )
                {
                    sqlAdap.Fill( dataSet );

                    foreach ( CacheItemBase cib in allItems )
                    {
                        foreach ( Field field in cib.Fields )
                        {
                            DataRow row = dataSet.Tables[0].NewRow( );
                            // Field ids are numbered in one sequence across all items, and each
                            // field's ItemId is set from the new id its item received above.
                            field.ItemFieldId = itemFieldMaxId;
                            field.ItemId = cib.ItemId;

                            field.SetRecord( row );
                            dataSet.Tables[0].Rows.Add( row );
                            itemFieldMaxId++;
                        }
                    }

                    sqlBuilder.GetInsertCommand( );
                    sqlAdap.Update( dataSet );
                }

                AddIndexesFor( Schema.ItemField_tbl.Name, cmd );

                // Add qgrams for each new field (after inserting them into the table)
                DropIndexesFor( Schema.Search_Field_QGram_tbl.Name, cmd );

                cmd.CommandType = CommandType.Text;
                cmd.CommandText = string.Format( "SELECT * FROM {0}", Schema.Search_Field_QGram_tbl.Name );

                using ( var sqlAdap = new SQLiteDataAdapter( cmd ) )
                using ( var sqlBuilder = new SQLiteCommandBuilder( sqlAdap ) )
                using ( var dataSet = new DataSet( ) )
                {
                    sqlAdap.Fill( dataSet );

                    foreach ( CacheItemBase cib in allItems )
                    {
                        foreach ( Field field in cib.Fields )
                        {
                            // Only searchable fields get grams. The grams are built from
                            // propertyValueAsString and linked by the ItemFieldId set above.
                            if ( field.Searchable )
                            {
                                var gramUtil = new GramUtil( field.PropertyValueAsString );
                                foreach ( var gram in gramUtil.GetGrams( ) )
                                {
                                    DataRow row = dataSet.Tables[0].NewRow( );
                                    row["itemFieldId"] = field.ItemFieldId;
                                    row["gram"] = gram.Gram;
                                    row["count"] = (short)gram.Count;

                                    dataSet.Tables[0].Rows.Add( row );
                                }
                            }
                        }
                    }

                    sqlBuilder.GetInsertCommand( );
                    sqlAdap.Update( dataSet );
                }

                AddIndexesFor( Schema.Search_Field_QGram_tbl.Name, cmd );

                // Current max id for item binary fields
                foreach ( CacheItemBase cib in allItems )
                {
                    // Binary fields are inserted item by item, and the current maximum is read
                    // again for each item because the previous item's rows raised it. Each such
                    // item reloads the whole ItemBinaryField_tbl into a DataSet. No index is
                    // dropped or rebuilt for this table.
                    if ( cib.BinaryFields.Count != 0 )
                    {
                        cmd.CommandText = string.Format( "select ({0} + 1) from {1} order by {0} desc limit (1);", Schema.ItemBinaryField_tbl.Columns.ItemBinaryFieldId, Schema.ItemBinaryField_tbl.Name );
                        cmd.CommandType = CommandType.Text;
                        result = cmd.ExecuteScalar( );
                        var itemBinaryFieldMaxId = result == null ? 1 : (int)(long)result;

                        cmd.CommandType = CommandType.Text;

                        cmd.CommandText = string.Format( "SELECT * FROM {0}", Schema.ItemBinaryField_tbl.Name );

                        using ( var sqlAdap = new SQLiteDataAdapter( cmd ) )
                        using ( var sqlBuilder = new SQLiteCommandBuilder( sqlAdap ) )
                        using ( var dataSet = new DataSet( ) )
                        {
                            sqlAdap.Fill( dataSet );

                            foreach ( BinaryField field in cib.BinaryFields )
                            {
                                DataRow row = dataSet.Tables[0].NewRow( );
                                field.ItemFieldId = itemBinaryFieldMaxId;
                                field.ItemId = cib.ItemId;

                                field.SetRecord( row );
                                dataSet.Tables[0].Rows.Add( row );
                                itemBinaryFieldMaxId++;
                            }

                            sqlBuilder.GetInsertCommand( );
                            sqlAdap.Update( dataSet );
                        }
                    }
                }
            }
            finally
            {
                _cacheLock.ExitWriteLock( );
            }
        }

        /// <summary>
        /// Inserts one ItemTree_tbl row per relationship, through the caller's command and
        /// transaction. The primary key on (parentItemId, childItemId) makes an already stored pair
        /// fail the insert, and the exception leaves the caller's transaction uncommitted. An empty
        /// sequence returns before the pause and the lock.
        /// </summary>
        protected void AddManyParentChildRels( IEnumerable<ParentChildRel> pcrs, SQLiteCommand cmd )
        {
            if ( pcrs.Any( ) )
            {
                PauseIfNecessary( );
                _cacheLock.EnterWriteLock( );

                try
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = string.Format( "SELECT * FROM {0}", Schema.ItemTree_tbl.Name );

                    using ( var sqlAdap = new SQLiteDataAdapter( cmd ) )
                    using ( var sqlBuilder = new SQLiteCommandBuilder( sqlAdap ) )
                    using ( var dataSet = new DataSet( ) )
                    {
                        sqlAdap.Fill( dataSet );

                        foreach ( var pcr in pcrs )
                        {
                            DataRow row = dataSet.Tables[0].NewRow( );
                            // Each relationship fills its own row through SetRecord.
                            pcr.SetRecord( row );
                            dataSet.Tables[0].Rows.Add( row );
                        }

                        sqlBuilder.GetInsertCommand( );
                        sqlAdap.Update( dataSet );
                    }
                }
                finally
                {
                    _cacheLock.ExitWriteLock( );
                }
            }
        }

        /*
         * Helper Methods
         */

        protected void GetItemTreeInternal( SQLiteCommand cmd, int itemId, Dictionary<int, CacheItemBase> itemLookup, bool isRoot = false, bool includeChildren = true )
        {
            // Adds itemId to itemLookup and, when includeChildren is set, all its descendants. The
            // root call finds the item through an ItemTree_tbl row where it is the child. Non-root
            // calls read the rows where itemId is the parent, create each child, attach it to its
            // parent with SetSubItem, and recurse into children whose HasSubItems is set. For root
            // 12 with children 13 (which has child 15) and 14, the dictionary ends up holding 12,
            // 13, 14 and 15.
            var newRelationships = new LinkedList<ParentChildRel>( );

            cmd.CommandType = CommandType.Text;

            // The root query returns the same column names as the child query: the item's own id
            // appears as childItemId, with an empty propertyName and a false isFromCollection, so
            // ParentChildRel.Populate reads both queries alike. An item with several parent rows
            // yields several rows, and only the first creates the dictionary entry.
            if ( isRoot )
            {
                // Special case where parentitemId is not set to any value, because this is the "root" in this chain.
                // Ideally, this would be removed from the codebase, because this case won't exist normally.
                cmd.CommandText = string.Format( @"
                select 
                    pcr.{0}
                    , i.{1} as {2}
                    , '' as {3}
                    , cast(0 as bit) as {4}
                    , i.* 
                from 
                    {5} i 
                    inner join {6} pcr on pcr.{9} = i.{1}
                where i.{7} = {8}
                    ",
                    Schema.ItemTree_tbl.Columns.ParentItemId,
                    Schema.Item_tbl.Columns.ItemId,
                    Schema.ItemTree_tbl.Columns.ChildItemId,
                    Schema.ItemTree_tbl.Columns.PropertyName,
                    Schema.ItemTree_tbl.Columns.IsFromCollection,
                    Schema.Item_tbl.Name,
                    Schema.ItemTree_tbl.Name,
                    Schema.Item_tbl.Columns.ItemId,
                    itemId, Schema.ItemTree_tbl.Columns.ChildItemId
                );
            }
            else
            {
                // Self rows, whose child equals the parent, are excluded so that an item is not
                // returned as its own child.
                cmd.CommandText = string.Format(@"select * from {0} it inner join {1} i on i.{2} = it.{3} where it.{4} = {5} and it.{3} <> {5};",
                    Schema.ItemTree_tbl.Name,
                    Schema.Item_tbl.Name, Schema.Item_tbl.Columns.ItemId,
                    Schema.ItemTree_tbl.Columns.ChildItemId,
                    Schema.ItemTree_tbl.Columns.ParentItemId, itemId
                );
            }

            using ( SQLiteDataReader reader = cmd.ExecuteReader( ) )
            {
                while ( reader.Read( ) )
                {
                    ParentChildRel pcr = ReflectionCache.GetNewObject<ParentChildRel>( );
                    pcr.CacheParent = this;
                    pcr.Populate( reader );

                    if ( isRoot )
                    {
                        // The "root" item will be set directly in the context of the itemLookup collection, the neighboring items
                        // will be a special case.
                        pcr.Child.IsRoot = true;
                        // The root is keyed by the requested id, and a later row for the same id
                        // does not replace it.
                        if ( !itemLookup.ContainsKey( itemId ) )
                            itemLookup.Add( itemId, pcr.Child );
                    }
                    else
                    {
                        pcr.Child.IsRoot = false;

                        if ( !itemLookup.ContainsKey( pcr.Child.ItemId ) )
                            itemLookup.Add( pcr.Child.ItemId, pcr.Child );

                        // The parent is already in the dictionary, because children are only
                        // requested for items the walk has already added.
                        itemLookup[pcr.ParentItemId].SetSubItem( pcr );
                        newRelationships.AddLast( pcr );
                    }
                }
            }

            // Recursively call these methods to get children of the children
            if ( isRoot && itemLookup.ContainsKey( itemId ) && itemLookup[itemId].HasSubItems && includeChildren )
            {
                // The root's children are fetched only when the root reports sub items; from then
                // on the recursion uses the child query.
                GetItemTreeInternal( cmd, itemId, itemLookup, false );
            }
            else if ( includeChildren )
            {
                // Only children marked HasSubItems are walked further, which saves one query per
                // leaf.
                foreach ( ParentChildRel rel in newRelationships )
                {
                    if ( rel.Child.HasSubItems )
                    {
                        GetItemTreeInternal( cmd, rel.Child.ItemId, itemLookup, false );
                    }
                }
            }
        }

        #endregion

        #region Legacy IEumerable Support

        /// <summary>
        /// Enumerating the cache loads every item, with binary contents, through GetAll before the
        /// first element is returned.
        /// </summary>
        public IEnumerator<CacheItemBase> GetEnumerator()
        {
            return GetAll(true).GetEnumerator();
        }

        /// <summary>
        /// Non-generic form, which loads everything the same way.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetAll(true).GetEnumerator();
        }

        #endregion

        #region Legacy ICollection<CachebItemBase> Support

        /// <summary>
        /// Checks only that the item's id exists in Item_tbl, without taking the lock and without
        /// comparing contents. A null item or an id of 0 gives false.
        /// </summary>
        public bool Contains(CacheItemBase item)
        {
            if (item == null || item.ItemId == 0)
                return false;

            using (var sqlConn = new SQLiteConnection(ConnectionString))
            {
                sqlConn.Open();

                using (var sqlCmd = new SQLiteCommand())
                {
                    sqlCmd.Connection = sqlConn;

                    sqlCmd.CommandType = CommandType.Text;
                    sqlCmd.CommandText = string.Format(@"
                    select {1} from {0} i where {1} = {2};",
                Schema.Item_tbl.Name, Schema.Item_tbl.Columns.ItemId, item.ItemId);

                    return sqlCmd.ExecuteScalar() != null;
                }
            }
        }

        /// <summary>
        /// Writes all items of the cache starting at array[arrayIndex]. For example, 5 items and
        /// arrayIndex 2 copy items 0 to 4 into array[2..6].
        /// </summary>
        public void CopyTo(CacheItemBase[] array, int arrayIndex)
        {
            // Loads every item, with descendants included as separate entries, before copying.
            // List.CopyTo throws if the array is too short from arrayIndex onward.
            List<CacheItemBase> items = new List<CacheItemBase>();
            foreach (var item in this.GetAll())
            {
                items.Add(item);
            }

            items.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// The number of items in this cache.
        /// </summary>
        public int Count
        {
            // Runs a count query on each call and narrows the long count to int.
            get
            {
                return (int)this.ItemCount;
            }
        }

        /// <summary>
        /// Items can be added and removed through this collection, so it reports itself writable.
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        #endregion
    }
}

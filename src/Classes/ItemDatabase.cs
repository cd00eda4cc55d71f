/*
 * Wraps one SQLite file that holds two tables, connection entries and general settings, and
 * exposes async read, insert, update and delete calls for each. The constructor opens the
 * connection and blocks until both tables exist. InitDatabase then checks an existing file for the
 * Code column and reruns table creation to add it. DeleteDatabase closes, removes and recreates
 * the file. The other methods pass straight through to the shared connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using SQLite;
using System.Linq.Expressions;

namespace MobileKasseReports.Classes
{
    public class ItemDatabase
    {
        /// <summary>
        /// Shared by every method below, including after DeleteDatabase has closed it.
        /// </summary>
        public SQLiteAsyncConnection database;
        string _dbPath = "";

 

        public ItemDatabase(string dbPath)
        {
            _dbPath = dbPath;
            database = new SQLiteAsyncConnection(dbPath);
            // Table creation errors are swallowed, so construction succeeds even when the tables
            // could not be made.
            try
            {
                database.CreateTableAsync<ConnectionItem>().Wait();
                database.CreateTableAsync<AlgSettings>().Wait();
            }
            catch (Exception)
            {
            }

        }
        
        /// <summary>
        /// Callers cannot await it or see exceptions from it, so it waits for the close itself: a
        /// query that the caller starts next would otherwise reopen the file before it is
        /// deleted. It recreates both tables of the deleted file, ConnectionItem and AlgSettings.
        /// </summary>
        public async void DeleteDatabase()
        {
            database.CloseAsync().Wait();
            File.Delete(_dbPath);
            database.CreateTableAsync<ConnectionItem>().Wait();
            database.CreateTableAsync<AlgSettings>().Wait();
        }
        
        /// <summary>
        /// Returns true when the file already existed and false when it did not. For an existing
        /// file it looks for a Code column in ConnectionItem. If none is found, CreateTableAsync
        /// runs again, which in sqlite-net adds the columns the model has and the table lacks,
        /// without dropping rows.
        /// </summary>
        public async Task<bool> InitDatabase()
        {
            if (File.Exists(_dbPath))
            {
                var spalten = await database.GetTableInfoAsync("ConnectionItem");
                bool codeFehlt = true;
                foreach (var spalte in spalten)
                {
                    if (spalte.Name == "Code")
                    {
                        codeFehlt = false;
                    }
                }
                if (codeFehlt)
                {
                    await database.CreateTableAsync<ConnectionItem>();
                    database.CreateTableAsync<AlgSettings>().Wait();
                    codeFehlt = false;
                }

                return true;
            }
            else
            {
                database.CreateTableAsync<ConnectionItem>().Wait();
                return false;
            }
        }

        public Task<List<ConnectionItem>> GetSettingsItemsAsync()
        {
            return database.Table<ConnectionItem>().ToListAsync();
        }
        public Task<int> UpdateSettingsItemAsync(ConnectionItem item)
        {
              return  database.UpdateAsync(item);

        }

        /// <summary>
        /// Returns null when no row has the given ID.
        /// </summary>
        public async Task<ConnectionItem> GetItemAsync(int id)
        {
            return await database.Table<ConnectionItem>().Where(i => i.ID == id).FirstOrDefaultAsync();
        }
        public Task<int> SaveSettingsItemAsync(ConnectionItem item)
        {
                return database.InsertAsync(item);
        }

        /// <summary>
        /// Returns the number of deleted rows; the table itself stays.
        /// </summary>
        public Task<int> DeleteAllSettingsItemsAsync()
        {
            return database.DeleteAllAsync<ConnectionItem>();
        }
        
        public Task<int> DeleteSettingItemsAsync(ConnectionItem item)
        {
            return database.DeleteAsync(item);
        }


        public Task<List<AlgSettings>> GetAlgSettingsItemsAsync()
        {
            return database.Table<AlgSettings>().ToListAsync();
        }

        public Task<int> UpdateAlgSettingsItemAsync(AlgSettings item)
        {
            return database.UpdateAsync(item);

        }

        public async Task<AlgSettings> GetAlgSettingsItemAsync(int id)
        {
            return await database.Table<AlgSettings>().Where(i => i.ID == id).FirstOrDefaultAsync();
        }

        public Task<int> SaveAlgSettingsItemAsync(AlgSettings item)
        {
            return database.InsertAsync(item);
        }

        public Task<int> DeleteAllAlgSettingsItemsAsync()
        {
            return database.DeleteAllAsync<AlgSettings>();
        }

        public Task<int> DeleteAlgSettingItemsAsync(AlgSettings item)
        {
            return database.DeleteAsync(item);
        }


    }
}

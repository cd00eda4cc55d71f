/*
 * Holds one saved connection's settings as a SQLite table row, using the sqlite-net attributes:
 * name, workstation, address, port, credentials, prefix, code and a demo flag. ID is assigned by
 * the database on insert because it is an auto-increment primary key.
 */
using SQLite;
using System;

namespace MobileKasseReports.Classes
{
    public class ConnectionItem
    {
        [PrimaryKey, AutoIncrement]
        public Int32 ID { get; set; }
        public String Bezeichnung { get; set; }

        public string Workstation { get; set; }
        public string IpAdresse { get; set; }
        public int Port { get; set; }
        public string Serialnumber { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Hostname { get; set; }

        public string ConnectionPrefix { get; set; }
        public string Code { get; set; }

        public bool UseDemo { get; set; }
    }
}

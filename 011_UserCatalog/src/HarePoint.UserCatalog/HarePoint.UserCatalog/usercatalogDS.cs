using System;
using System.Data;
using System.Runtime.Serialization;

namespace HarePoint.UserCatalog
{
    /// <summary>
    /// The catalog's data set: Users, the nodes of the catalog's tree (groups and users, by ID and ParentID, -1 at the
    /// root), and UserDetailsInner, one group of a user's properties (name and value) as the details panel shows it.
    /// </summary>
    [Serializable]
    public class usercatalogDS : DataSet
    {
        public usercatalogDS()
        {
            DataSetName = "usercatalogDS";
            Tables.Add(new UsersDataTable());
        }

        protected usercatalogDS(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            DataTable plain = Tables["Users"];
            if (plain != null && !(plain is UsersDataTable))
            {
                UsersDataTable users = new UsersDataTable();
                Tables.Remove(plain);
                users.Merge(plain);
                Tables.Add(users);
            }
        }

        public UsersDataTable Users
        {
            get { return (UsersDataTable)Tables["Users"]; }
        }

        [Serializable]
        public class UsersDataTable : TypedTableBase<UsersRow>
        {
            public UsersDataTable()
            {
                TableName = "Users";
                DataColumn id = Columns.Add("ID", typeof(int));
                id.AutoIncrement = true;
                id.AutoIncrementSeed = 1;
                id.AllowDBNull = false;
                id.Unique = true;
                Columns.Add("SPID", typeof(int));
                Columns.Add("Name", typeof(string));
                Columns.Add("Deleted", typeof(bool));
                Columns.Add("SID", typeof(string));
                Columns.Add("DN", typeof(string));
                Columns.Add("ParentID", typeof(int));
                Columns.Add("Type", typeof(string));
                Columns.Add("ImgStatusUrl", typeof(string));
                Columns.Add("CN", typeof(string));
                PrimaryKey = new[] { id };
            }

            protected UsersDataTable(SerializationInfo info, StreamingContext context)
                : base(info, context)
            {
            }

            public int Count
            {
                get { return Rows.Count; }
            }

            public UsersRow this[int index]
            {
                get { return (UsersRow)Rows[index]; }
            }

            public UsersRow NewUsersRow()
            {
                return (UsersRow)NewRow();
            }

            public void AddUsersRow(UsersRow row)
            {
                Rows.Add(row);
            }

            public UsersRow AddUsersRow(int SPID, string Name, bool Deleted, string SID, string DN, int ParentID, string Type, string ImgStatusUrl, string CN)
            {
                UsersRow row = NewUsersRow();
                row.ItemArray = new object[] { null, SPID, Name, Deleted, SID, DN, ParentID, Type, ImgStatusUrl, CN };
                Rows.Add(row);
                return row;
            }

            public void RemoveUsersRow(UsersRow row)
            {
                Rows.Remove(row);
            }

            protected override DataTable CreateInstance()
            {
                return new UsersDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new UsersRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(UsersRow);
            }
        }

        public class UsersRow : DataRow
        {
            internal UsersRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public int ID
            {
                get { return (int)this["ID"]; }
                set { this["ID"] = value; }
            }

            public int SPID
            {
                get { return (int)this["SPID"]; }
                set { this["SPID"] = value; }
            }

            public string Name
            {
                get { return Text("Name"); }
                set { this["Name"] = value; }
            }

            public bool Deleted
            {
                get { return IsNull("Deleted") ? false : (bool)this["Deleted"]; }
                set { this["Deleted"] = value; }
            }

            public string SID
            {
                get { return Text("SID"); }
                set { this["SID"] = value; }
            }

            public string DN
            {
                get { return Text("DN"); }
                set { this["DN"] = value; }
            }

            public int ParentID
            {
                get { return (int)this["ParentID"]; }
                set { this["ParentID"] = value; }
            }

            public string Type
            {
                get { return Text("Type"); }
                set { this["Type"] = value; }
            }

            public string ImgStatusUrl
            {
                get { return Text("ImgStatusUrl"); }
                set { this["ImgStatusUrl"] = value; }
            }

            public string CN
            {
                get { return Text("CN"); }
                set { this["CN"] = value; }
            }

            private string Text(string column)
            {
                return IsNull(column) ? string.Empty : (string)this[column];
            }
        }

        /// <summary>One group of a user's properties; its TableName is the group's title.</summary>
        [Serializable]
        public class UserDetailsInnerDataTable : DataTable
        {
            public UserDetailsInnerDataTable()
            {
                TableName = "UserDetailsInner";
                Columns.Add("PropertyName", typeof(string));
                Columns.Add("PropertyValue", typeof(string));
            }

            protected UserDetailsInnerDataTable(SerializationInfo info, StreamingContext context)
                : base(info, context)
            {
            }

            public void AddUserDetailsInnerRow(string propertyName, string propertyValue)
            {
                Rows.Add(propertyName, propertyValue);
            }

            protected override DataTable CreateInstance()
            {
                return new UserDetailsInnerDataTable();
            }
        }
    }
}

/*
 * Holds one row of SMTP settings and a static cache of every row from the EmailType table, ordered
 * by TypeID. LoadFromDbase fills the cache with a retry loop for SQL errors, and the sender
 * classes use its entries by position. DeepCopy gives each sender its own copy of an entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Data.SqlClient;

using Raldator.LibUtils;

namespace Raldator.LibUtils
{
    public class FenveviaEmailInfo
    {
        /// <summary>
        /// Shared by every sender; null means not yet loaded, and the entry order follows TypeID.
        /// </summary>
        public static FenveviaEmailInfo[] EmailSets = null;

        public int ID = 0;
        public string Server = "";
        public string From = "";
        public string User = "";
        public string Password = "";
        /// <summary>
        /// The default of 25 is replaced by the Port column on load, and the senders treat 0 as
        /// "use the client default".
        /// </summary>
        public int Port = 25;
        public string m_sSmsFields = "";
        protected int m_Flags = 0;
        /// <summary>
        /// Both flag properties read bits of m_Flags, which is filled from the EmailFlags column.
        /// </summary>
        public bool SendViaIIS
        {
            get { return m_Flags.HasFlag(EmailFlags.SendViaIIS); }
        }
        
        public bool TrendSecure
        {
            get { return m_Flags.HasFlag(EmailFlags.TrendSecure); }
        }

        public static void LoadFromDbase()
        {
            FenveviaTracer.Trace("()");

            System.Collections.Generic.List<FenveviaEmailInfo> asEmailInfo = new System.Collections.Generic.List<FenveviaEmailInfo>();
            FenveviaDatabase dBase = null;
            try
            {
                dBase = FenveviaDatabase.Open();
                bool bDone = false;
                int nTries = 0;
                SqlCommand Command = null;
                // Retries only on SqlException, up to MAX_SQL_RETRIES; WaitAndRetry gets the try
                // count by reference along with the command text.
                while (!bDone && nTries < FenveviaDatabase.MAX_SQL_RETRIES)
                {
                    SqlDataReader reader = null;
                    try
                    {

                        // Clearing at the start of each attempt discards rows read by an attempt
                        // that failed partway.
                        asEmailInfo.Clear();
                        Command = new SqlCommand("SELECT * FROM [EmailType] ORDER BY TypeID", dBase.Connection);
                        Command.CommandType = System.Data.CommandType.Text;
                        FenveviaTracer.Trace(Command);
                        reader = Command.ExecuteReader();

                        while (reader.Read())
                        {
                            FenveviaEmailInfo ii = new FenveviaEmailInfo();
                            ii.ID = reader.SafeInt("TypeID");
                            ii.Server = reader.SafeString("Server");
                            ii.m_Flags = reader.SafeInt("EmailFlags");
                            ii.From = reader.SafeString("From");
                            ii.m_sSmsFields = reader.SafeString("SMSFields");
                            ii.User = reader.SafeString("User");
                            ii.Password = reader.SafeString("Password");
                            ii.Port = reader.SafeInt("Port");

                            asEmailInfo.Add(ii);
                        }
                        bDone = true;
                    }
                    catch (SqlException ex)
                    {
                        if (reader != null) { reader.Close(); reader = null; }
                        FenveviaDatabase.WaitAndRetry(ex, ref nTries, Command.CommandText);
                    }
                    catch (Exception ex)
                    {
                        FenveviaTracer.Error(ex);
                        throw;
                    }
                    finally
                    {
                        if (reader != null)
                        {
                            reader.Close();
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                FenveviaTracer.Error(ex);
            }
            finally
            {
                FenveviaDatabase.Close(dBase);
            }

            FenveviaTracer.Trace("() - returns {0} email sets", asEmailInfo.Count);
            // The cache is assigned from whatever the list holds after the database is closed,
            // including when loading stopped on an error.
            EmailSets = asEmailInfo.ToArray(); 
        }

        /// <summary>
        /// MemberwiseClone copies every field; since all of them are ints, bools or immutable
        /// strings, changing the copy never alters the cached entry.
        /// </summary>
        public FenveviaEmailInfo DeepCopy()
        {
            return (FenveviaEmailInfo)this.MemberwiseClone();
        }
    }
}

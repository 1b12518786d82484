using CSBeHereEFModel;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace MilaLio.Modules {
    public class PresenceAlreadyAuthorizedException : Exception {
        public PresenceAlreadyAuthorizedException() {
        }
        public PresenceAlreadyAuthorizedException(string message) : base(message) {
        }
        public PresenceAlreadyAuthorizedException(string message, Exception innerException) : base(message, innerException) {
        }
        /// <summary>
        /// Lets the serialization runtime rebuild this exception when it is deserialized.
        /// </summary>
        protected PresenceAlreadyAuthorizedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {
        }
        /// <summary>
        /// Only the first SqlException or PostgresException in the InnerException chain decides the
        /// result, so a deeper one carrying 50004 is never seen. A null argument throws NullReferenceException on the
        /// InnerException access.
        /// </summary>
        public static bool IsExceptionAlreadyAuthorizedException(Exception e) {
            for (; ; ) {
                if (e is System.Data.SqlClient.SqlException se) {
                    if (se.Number == 50004)
                        return true;
                    return false;
                } else if (e is Npgsql.PostgresException pe) {
                    return pe.SqlState == "50004";
                } else if (e.InnerException != null) {
                    e = e.InnerException;
                } else {
                    return false;
                }
            }
        }
    }

}

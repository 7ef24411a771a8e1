/*
 * Signals that a Spatialite SQL function returned 0; SpatialiteDatabase.ExecuteSpatialiteCommand
 * throws it with a message naming the failed step, and it adds only the standard Exception
 * constructors.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace GARRINIX.Data
{
   public class SpatialiteException : Exception
   {
      #region Constructor Region

      public SpatialiteException()
      {
      }

      public SpatialiteException(string message)
         : base(message)
      {
      }

      public SpatialiteException(string message, Exception innerException)
         : base(message, innerException)
      {
      }

      protected SpatialiteException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {
      }

      #endregion
   }
}

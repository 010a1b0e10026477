/*
 * A serializable exception type with no members of its own; each of its four constructors only
 * passes its arguments to the matching Exception constructor, so callers can catch it as a
 * distinct type.
 */
using System;
using System.Runtime.Serialization;

namespace DAO.Sylenor
{
    [Serializable]
    public class CDACommonDataException : Exception
    {
        public CDACommonDataException()
        {
        }

        public CDACommonDataException(string message)
            : base(message)
        {
        }

        public CDACommonDataException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected CDACommonDataException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}

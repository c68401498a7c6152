using System;
using SMBLibrary;

namespace PelleNex
{
    /*
     * Result of a client file-system call: an error code and its reason.
     * The codes are the ones the callers use (0 success, 142 name collision, 0xDEAD00xx errors).
     */
    public class WOSRESULT
    {
        public const uint WR_CODE_SUCCESS = 0u;
        public const uint WR_CODE_NAME_COLLISION = 142u;
        public const uint WR_CODE_UNEXPECTED = 0xDEAD0001u;
        public const uint WR_CODE_ACCESS_DENIED = 0xDEAD0005u;
        public const uint WR_CODE_END_OF_FILE = 0xDEAD0026u;
        public const uint WR_CODE_FILE_DISABLED = 0xDEAD0044u;
        public const uint WR_CODE_NOT_FOUND = 0xDEAD0048u;
        public const uint WR_CODE_TIMED_OUT = 0xDEAD0069u;
        public const uint WR_CODE_INVALID_HANDLE = 0xDEAD0081u;

        public uint mErrorCode;
        private string mReason;

        public WOSRESULT(uint code)
        {
            mErrorCode = code;
            mReason = "";
        }

        public WOSRESULT(uint code, string reason)
        {
            mErrorCode = code;
            mReason = reason;
        }

        public WOSRESULT(Exception ex)
        {
            mErrorCode = WR_CODE_UNEXPECTED;
            mReason = ex == null ? "" : ex.Message;
        }

        public WOSRESULT(user.Result r)
        {
            if (r == null)
            {
                mErrorCode = WR_CODE_UNEXPECTED;
                mReason = "no result";
            }
            else
            {
                mErrorCode = r.Success ? WR_CODE_SUCCESS : WR_CODE_UNEXPECTED;
                mReason = r.Reason;
            }
        }

        public static WOSRESULT WR_SUCCESS { get { return new WOSRESULT(WR_CODE_SUCCESS); } }
        public static WOSRESULT WR_NOT_FOUND { get { return new WOSRESULT(WR_CODE_NOT_FOUND, "Not found"); } }
        public static WOSRESULT WR_ACCESS_DENINED { get { return new WOSRESULT(WR_CODE_ACCESS_DENIED, "Access denied"); } }
        public static WOSRESULT WR_END_OF_FILE { get { return new WOSRESULT(WR_CODE_END_OF_FILE, "End of file"); } }

        public bool Success { get { return mErrorCode == WR_CODE_SUCCESS; } }

        public string Reason { get { return mReason; } }

        public NTStatus StatusCode
        {
            get
            {
                switch (mErrorCode)
                {
                    case WR_CODE_SUCCESS: return NTStatus.STATUS_SUCCESS;
                    case WR_CODE_NAME_COLLISION: return NTStatus.STATUS_OBJECT_NAME_COLLISION;
                    case WR_CODE_ACCESS_DENIED: return NTStatus.STATUS_ACCESS_DENIED;
                    case WR_CODE_END_OF_FILE: return NTStatus.STATUS_END_OF_FILE;
                    case WR_CODE_FILE_DISABLED: return NTStatus.STATUS_ACCESS_DENIED;
                    case WR_CODE_NOT_FOUND: return NTStatus.STATUS_OBJECT_NAME_NOT_FOUND;
                    case WR_CODE_TIMED_OUT: return NTStatus.STATUS_IO_TIMEOUT;
                    case WR_CODE_INVALID_HANDLE: return NTStatus.STATUS_INVALID_HANDLE;
                    default: return (NTStatus)0xC0000001; // STATUS_UNSUCCESSFUL
                }
            }
        }
    }
}

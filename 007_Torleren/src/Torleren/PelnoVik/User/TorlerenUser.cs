/*
 * User identity in two forms. The plain form holds a name and a short handle; the other form also
 * keeps its own copy of a USERINFO_VAR block. The second constructor makes that copy, WinUserInfo
 * exposes it, Size counts its bytes, and Dispose(true) hands it to Module1.delete.
 */
using System;
using System.Runtime.InteropServices;
using Torleren.Platform.Transport;

namespace Torleren.PelnoVik.User
{
    public unsafe class TorlerenUser : IUser, IDisposable
    {
        private string _userName;
        private bool _isWinUser;
        private short _hUser;
        private int _winUserInfoSize;
        private USERINFO_VAR* _winUserInfo;
        
        public TorlerenUser(string userName, short hUser)
        {
            this._userName = userName;
            this._isWinUser = false;
            this._hUser = hUser;
            this._winUserInfoSize = 0;
            this._winUserInfo = (USERINFO_VAR*)0;
        }
        
        /// <summary>
        /// The block's byte count comes from Module1.bdf. A block of that size is taken from
        /// Module1.@new and filled from the caller's block through Module1.memcpy, so the object
        /// never keeps the caller's pointer.
        /// </summary>
        public TorlerenUser(string userName, short hUser, USERINFO_VAR* winUserInfo)
        {
            this._userName = userName;
            this._isWinUser = true;
            this._hUser = hUser;
            this._winUserInfoSize = (int)Module1.bdf(winUserInfo);
            byte* local = (byte*)Module1.@new((uint)this._winUserInfoSize);
            this._winUserInfo = (USERINFO_VAR*)local;
            Module1.memcpy((void*)this._winUserInfo, (void*)winUserInfo, (uint)this._winUserInfoSize);
        }
        
        public virtual string UserName
        {
            get
            {
                return this._userName;
            }
        }
        public virtual bool IsWinUser
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this._isWinUser;
            }
        }
        
        /// <summary>
        /// Throws InvalidOperationException for the plain form. Otherwise it returns the held
        /// pointer itself, which Dispose zeroes, so it must not be used afterwards.
        /// </summary>
        public virtual USERINFO_VAR* WinUserInfo
        {
            get
            {
                USERINFO_VAR* local;
                if (this._isWinUser)
                {
                    local = this._winUserInfo;
                }
                else
                {
                    throw new InvalidOperationException();
                }
                return local;
            }
        }
        public virtual short UserHandle
        {
            get
            {
                return this._hUser;
            }
        }
        
        /// <summary>
        /// Example: if SerializationHelper counts the name as 3 bytes in UTF-8, a plain user sizes
        /// to 6, and one with a 40-byte info block sizes to 3 + 7 + 40 = 50.
        /// </summary>
        public virtual int Size(Torleren.Platform.Transport.MessageVersion version)
        {
            int size;
            if (this._isWinUser)
            {
                size = Torleren.Platform.Transport.SerializationHelper.GetByteCount(this._userName, System.Text.Encoding.UTF8) + 7 + this._winUserInfoSize;
            }
            else
            {
                size = Torleren.Platform.Transport.SerializationHelper.GetByteCount(this._userName, System.Text.Encoding.UTF8) + 3;
            }
            return size;
        }
        
        
        /// <summary>
        /// The zero check makes a second call, and any call on the plain form, do nothing.
        /// </summary>
        private void FreeWinUserInfo()
        {
            if (this._isWinUser && this._winUserInfo != (USERINFO_VAR*)0)
            {
                Module1.delete((void*)this._winUserInfo);
                this._winUserInfo = (USERINFO_VAR*)0;
            }
        }
                
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.FreeWinUserInfo();
            }
        }
        
        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}

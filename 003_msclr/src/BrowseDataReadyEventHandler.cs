using System;
using System.Collections.Generic;
using JaldeMex.Alarm.Client.Model;
using JaldeMex.Alarm.Client.Adaptor;
using JaldeMex.Alarm.Client.Model.Interfaces;
using System.Runtime.InteropServices;


//Browse request data ready event handler 
public class BrowseDataReadyEventHandler : IDisposable
{
    #region private memebers
    private unsafe AlarmBrowseWrapper* m_pClientCall;
    private Int16 m_viewHandle;
    //Cookie for the request, used by AE to indentify the request
    private int m_cookie;
    private int m_type;
    private Int16 m_errorOnFailure;

    /// <summary>
    /// Handlers keyed by ID, the same key that ReleaseEventHandler takes as its hash code.
    /// </summary>
    private static readonly Dictionary<int, BrowseDataReadyEventHandler> m_instances
                             = new Dictionary<int, BrowseDataReadyEventHandler>(new Dictionary<int, BrowseDataReadyEventHandler>());

    #endregion

    #region private functions
    private unsafe void Dispose1()

    {
        // Unregister before clearing the handle, because the view callback is looked up by
        // m_viewHandle.
        LegacyAdaptor.Instance.UnregisterViewCallBack(m_viewHandle, OnDataReady);

        // Clearing the pointer makes any OnDataReady that comes later skip the native call.
        m_pClientCall = null;
        m_viewHandle = -1;
    }

    /// <summary>
    /// Passes the completion to native code with the stored type and cookie; rc stays 0 unless the
    /// status is Failed.
    /// </summary>
    public unsafe void OnDataReady(AlarmViewReadyEventArgs arg)
    {
        AlarmBrowseWrapper* pClientCall = m_pClientCall;
        if (pClientCall != null)
        {
            short rc = 0;
            // A null arg counts as success and sends rc 0.
            if (arg != null && arg.Status == DataReadyType.Failed)
            {
                rc = m_errorOnFailure;
            }
            Module1.ProcessEvent(pClientCall, (short)m_type, rc, m_cookie);
        }
    }

    /// <summary>
    /// Set the Request operation information
    /// </summary>
    /// <param name="RequestCode"></param>
    /// <param name="Cookie"></param>
    private void SetRequestInformation(int RequestCode, int Cookie, short errorOnFailure)
    {
        m_cookie = Cookie;
        m_type = RequestCode;
        m_errorOnFailure = errorOnFailure;
    }

    #endregion

    #region public functions

    /// <summary>
    /// Hands the data-ready events of view <paramref name="viewHandle"/> on to the native browse
    /// request <paramref name="pClientCall"/>, on <paramref name="queue"/>. The handler is found
    /// again by its <see cref="ID"/>, which the browse wrapper keeps.
    /// </summary>
    internal unsafe BrowseDataReadyEventHandler(AlarmBrowseWrapper* pClientCall, Int16 viewHandle, Torleren.Platform.Tasks.ITaskQueue queue)
    {
        m_pClientCall = pClientCall;
        m_viewHandle = viewHandle;
        m_instances[ID] = this;
        LegacyAdaptor.Instance.RegisterViewCallBack(viewHandle, queue, OnDataReady);
    }

    /// <summary>The key the handler is kept under, which ReleaseEventHandler takes as its hash code.</summary>
    public int ID
    {
        get { return GetHashCode(); }
    }

    /// <summary>
    /// An unknown ID is ignored without error.
    /// </summary>
    public static void SetRequestInformation(int ID, int RequestCode, int Cookie, short errorOnFailure)
    {

        BrowseDataReadyEventHandler pEventHandler = null;
        if (m_instances.TryGetValue(ID, out pEventHandler))
            pEventHandler.SetRequestInformation(RequestCode, Cookie, errorOnFailure);
    }

    /// <summary>
    /// The entry is removed before Dispose, so later lookups no longer find the handler.
    /// </summary>
    public static void ReleaseEventHandler(int hashCode)
    {
        BrowseDataReadyEventHandler pEventHandler = null;
        if (m_instances.TryGetValue(hashCode, out pEventHandler))
        {
            m_instances.Remove(hashCode);
            if (pEventHandler != null) { (pEventHandler as IDisposable).Dispose(); }
        }
    }
    #endregion

    #region IDisposable Members

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            Dispose1();
        }

    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }


    #endregion
}

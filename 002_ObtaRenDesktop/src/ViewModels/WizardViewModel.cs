/*
 * Three immutable event-argument types, each carrying the message text for one dialog request. The
 * large-design request also carries an estimated run count and a callback. Each property is set
 * once in its constructor and has no setter.
 */
using System;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>"Design incompatible" dialog request.</summary>
public sealed class DesignIncompatibleEventArgs : EventArgs
{
    public DesignIncompatibleEventArgs(string message, bool offerOptimal)
    {
        Message = message;
        OfferOptimal = offerOptimal;
    }

    public string Message { get; }

    public bool OfferOptimal { get; }
}

/// <summary>Large-design warning dialog request; <see cref="Proceed"/> continues anyway.</summary>
public sealed class LargeDesignEventArgs : EventArgs
{
    /// <summary>
    /// The args only hold the callback; nothing continues unless a handler invokes Proceed, so
    /// declining the dialog means not calling it.
    /// </summary>
    public LargeDesignEventArgs(string message, long estimatedRuns, Action proceed)
    {
        Message = message;
        EstimatedRuns = estimatedRuns;
        Proceed = proceed;
    }

    public string Message { get; }

    public long EstimatedRuns { get; }

    public Action Proceed { get; }
}

/// <summary>License-blocked dialog request.</summary>
public sealed class LicenseBlockedEventArgs : EventArgs
{
    public LicenseBlockedEventArgs(string message)
    {
        Message = message;
    }

    public string Message { get; }
}

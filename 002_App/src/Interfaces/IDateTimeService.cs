/*
 * Exposes the current time through its single Now property.
 */
using System;

namespace App.Interfaces
{
    public interface IDateTimeService
    {
        DateTime Now { get; }
    }
}

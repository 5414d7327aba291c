/*
 * Wraps DateTime.Now behind IDateTimeService, so consumers take the clock as a dependency.
 */
using System;
using App.Interfaces;

namespace App.Services
{
    public class DateTimeService : IDateTimeService
    {
        public DateTime Now => DateTime.Now;
    }
}

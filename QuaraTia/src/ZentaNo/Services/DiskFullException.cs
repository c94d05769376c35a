using System;

namespace ZentaNo.Services
{
    /// <summary>Загрузку некуда записать: на диске закончилось место.</summary>
    public class DiskFullException : Exception
    {
        public DiskFullException(string message, Exception inner) : base(message, inner) { }
    }
}

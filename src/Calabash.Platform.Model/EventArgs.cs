/*
 * Generic EventArgs subclass that carries one typed payload in Data.
 */
using System;

namespace Calabash.Platform.Model
{
    public class EventArgs<TData> : EventArgs
    {
        public TData Data { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace Jalmenex.Updater
{
    /// <summary>
    /// Обертка для передачи списка в качестве аргумента события
    /// </summary>
    public class ListEventArgs<T> : EventArgs
    {
        /// <summary>
        /// Список типа IList
        /// </summary>
        public IList<T> List => this.list;

        /// <summary>
        /// Конструктор
        /// </summary>
        public ListEventArgs(IList<T> list)
        {
            // The list is stored by reference, so handlers see the caller's list and any later
            // changes to it.
            this.list = list;
        }

        private IList<T> list;
    }
}

/*
 * Answers "the row for this key on a date, or the latest earlier one" from rows grouped by key and
 * ordered by yyyyMMdd integer dates, as built by Joins.PorUltimaData.
 */
using System;
using System.Collections.Generic;

namespace Telviren.Extrator.Core.Lib
{
    public class PorUltimaDataModel
    {

        private Dictionary<string, SortedDictionary<int, object[]>> _sorted;

        public PorUltimaDataModel(Dictionary<string, SortedDictionary<int, object[]>> sorted) { 
            _sorted = sorted;
        }

        /// <summary>
        /// Converts _data the way the index does; a null _data searches with 0 and finds a row only
        /// if key 0 exists, and an unknown chave gives null.
        /// </summary>
        public object[] Buscar(string chave, object _data)
        {
            int data = 0;
            if(_data != null) {
                if(typeof(DateTime) == _data.GetType()) {
                    DateTime dtBase = (DateTime)_data;
                    data = (dtBase.Year * 10000) + (dtBase.Month * 100) + (dtBase.Day);
                } else {
                    data = Convert.ToInt32(_data.ToString().Replace("-", ""));
                }
            }

            if (!_sorted.ContainsKey(chave)) return null;

            if (_sorted[chave].ContainsKey(data))
            {
                return _sorted[chave][data];
            }
            else
            {
                return Helpers.BuscarPorUltimaData(_sorted[chave], data);
            }
        }
    }
}

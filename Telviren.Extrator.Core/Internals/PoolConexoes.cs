/*
 * Keeps a process-wide list of registered database drivers so they can all be disconnected at
 * once, along with a running total of the rows that callers report through AddRows.
 */
using Telviren.Extrator.Core.Lib;
using System;
using System.Collections.Generic;

namespace Telviren.Extrator.Core.Internals
{
    public static class PoolConexoes
    {
        private static List<DatabaseDriver> _pool = new List<DatabaseDriver>();
        public static int Total = 0;

        /// <summary>
        /// Each driver is disconnected on its own, so a failure is logged and does not stop the
        /// rest. The list is emptied afterwards, but Total is not reset.
        /// </summary>
        public static void FecharTudo()
        {
            foreach (var q in _pool)
            {
                try
                {
                    q.Desconectar();
                }
                catch (Exception e)
                {
                    Log.Info($"Falha ao desconectar de conexão tipo {q.GetType()}: {e.Message}", false, false);
                }
            }
            _pool.Clear();
        }

        public static int GetTotalRows()
        {
            return Total;
        }

        public static void Novo(DatabaseDriver x)
        {
            _pool.Add(x);
        }

        public static void AddRows(int count)
        {
            Total += count;
        }
    }
}

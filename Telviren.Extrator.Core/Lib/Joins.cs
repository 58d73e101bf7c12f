using Telviren.Extrator.Core.Drivers;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Telviren.Extrator.Core.Lib
{
    /// <summary>
    /// Builders for in-memory indexes: single-match joins by key, and
    /// latest-record-on-or-before-date lookups.
    /// </summary>
    public static class Joins
    {
        /// <summary>
        /// 
        /// Método para iniciar um join, nele você já diz as colunas que serão trazidas como saída, elas serão retornadas na mesma posição
        /// 
        /// Chamadas:
        /// 
        /// var joinNF             = Joins.PrepareJoin(nfsaida, nfsaida.GetFieldPosition("IDNF"), new int[] { nfsaida.GetFieldPosition("CODEMP"), nfsaida.GetFieldPosition("DTPREVSAIDA"), nfsaida.GetFieldPosition("STATUSAGENDA") });
        /// var joinNF2            = Joins.PrepareJoin(nfsaida, nfsaida.GetFieldPosition("CODPARCORI"), new int[] { nfsaida.GetFieldPosition("CODPED"), nfsaida.GetFieldPosition("CODPEDCLI"), nfsaida.GetFieldPosition("NUMPEDCTEEXT"), nfsaida.GetFieldPosition("CODPARCTRANSP"), nfsaida.GetFieldPosition("NUMPEDINT"), nfsaida.GetFieldPosition("DTMOV"), nfsaida.GetFieldPosition("MODFRETE") });
        /// 
        ///  Obs: Por ser um join com chave única, caso queira o utilize nativo chamando Join(Iterator)
        /// </summary>
        /// <param name="origem"></param>
        /// <param name="chave"></param>
        /// <param name="indicestrazer"></param>
        /// <returns>JoinChaveadoModel</returns>
        /// 
        public static JoinChaveadoModel PrepareJoin(IEnumerable<object[]> origem, int chave, int[] indicestrazer)
        {
            return new JoinChaveadoModel(origem, chave, indicestrazer);
        }

        public static JoinChaveadoModel PrepareJoin(IEnumerable<object[]> origem, int[] chaves, int[] indicestrazer)
        {
            return new JoinChaveadoModel(origem, chaves, indicestrazer);
        }

        /// <summary>
        /// Método para iniciar os indexadores de datas, esse join é para o controle de datas que precisam ser pego a ultima posição
        /// Chamadas: 
        /// 
        /// var indexaSaldoInicio  = Joins.PorUltimaData(saldoinicio, 3, 0);
        ///
        /// Para utilizar os valores utilize o método Buscar.
        /// Parametros do Buscar(Chave, Data):
        /// 
        /// Exemplo:
        /// var produto            = indexaSaldoInicio.Buscar(prod.ToString(), inicioview);
        /// Console.Write(produto.CODPROD)
        /// 
        /// </summary>
        /// <param name="origem"></param>
        /// <param name="Chave"></param>
        /// <param name="ChaveData"></param>
        /// <returns></returns>
        /// 
        public static PorUltimaDataModel PorUltimaData(Iterador origem, int Chave, int ChaveData)
        {
            // The stopwatch is started, but its elapsed time is never read.
            var sw = Stopwatch.StartNew();

            Dictionary<string, SortedDictionary<int, object[]>> sorted = new Dictionary<string, SortedDictionary<int, object[]>>();

            int maybedatetype = -1;
            int i = 0;
            foreach (object[] o in origem)
            {
                i++;
                // The date column's type is taken from the first row only. Later rows are read as
                // if they had the same type, so a mix of DateTime and text in that column throws.
                if (maybedatetype == -1)
                {
                    maybedatetype = (o[ChaveData].GetType() == typeof(DateTime) ? 1 : 0);
                }

                // Key values are compared as ToString text, and a null key value throws.
                if (!sorted.ContainsKey(o[Chave].ToString()))
                {
                    sorted.Add(o[Chave].ToString(), new SortedDictionary<int, object[]>());
                }

                int data = 0;

                if (maybedatetype == 1)
                {
                    DateTime? dtBase = (DateTime?)o[ChaveData];
                    data = (dtBase.Value.Year * 10000) + (dtBase.Value.Month * 100) + (dtBase.Value.Day);
                }
                else
                {
                    data = Convert.ToInt32(o[ChaveData].ToString().Replace("-", ""));
                }

                // A second row for the same key and date is dropped without an error, so the first
                // row read wins.
                try
                {
                    sorted[o[Chave].ToString()].Add(data, o);
                }
                catch
                {

                }

                if (i % 5000 == 0)
                {
                    Log.Info("Indexado " + i.ToString(), white: true);
                }
            }

            return new PorUltimaDataModel(sorted);
        }
    }
}

/*
 * Runs a query described by a JSON object. DoQuery creates a class from the Drivers namespace by
 * the "Driver" name and calls each "Pipeline" method in order for its side effects, then the
 * "Saida" method, whose rows it keeps up to Limit. The result or the error goes to
 * Webservice.SalvarQuery. The constructor only reads ID and Limit; tipo and instance are set in
 * DoQuery and used by ExecutaMetodo, so the other methods depend on DoQuery having set them.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Telviren.Extrator.Core
{
    public class QueryBackend
    {
        public string IdQuery { get; }
        public int Total { get; }
        private JObject obj;
        private object instance;
        private Type tipo;
        public QueryBackend(JObject _obj)
        {
            this.obj = _obj;
            // Without "ID" a new guid is used; without "Limit" at most 100 rows are kept.
            IdQuery = !obj.ContainsKey("ID") ? Guid.NewGuid().ToString() : obj["ID"].ToString();
            Total = !obj.ContainsKey("Limit") ? 100 : obj["Limit"].ToObject<int>();
        }

        public void DoQuery()
        {
            try
            {
                string nomeDriver = obj["Driver"].ToString();

                // The name is prefixed with the Drivers namespace, so "Driver": "X" looks up
                // "Telviren.Extrator.Core.Drivers.X".
                tipo = Type.GetType("Telviren.Extrator.Core.Drivers." + nomeDriver);
                if (tipo == null)
                {
                    throw new Exception("Driver " + nomeDriver + " não encontrado");
                }
                List<object> listParametros = new List<object>();
                if (obj.ContainsKey("ParametrosConstrutor"))
                {
                    foreach (var item in obj["ParametrosConstrutor"])
                    {
                        object param = ConverteTipo(item);
                        listParametros.Add(param);
                    }
                }
                // The constructor is chosen from the runtime types of the converted arguments.
                instance = (listParametros.Count == 0) ? Activator.CreateInstance(tipo) : Activator.CreateInstance(tipo, listParametros.ToArray());

                var retorno = ProcessaPipeline();
                var dbDriver = instance as Internals.DatabaseDriver;
                IEnumerable<object> colunas = new List<object>();
                // Column names come only from DatabaseDriver subclasses; other drivers send an
                // empty list.
                if (dbDriver != null)
                {
                    colunas = dbDriver.GetNomesColunas();
                }

                Internals.PoolConexoes.FecharTudo();

                // The success tuple carries id, false, the request, rows and columns; the error
                // tuple below has a different shape, with the message in second place and an empty
                // row list.
                Webservice.SalvarQuery(new Tuple<string, bool, JObject, IEnumerable<object[]>, IEnumerable<object>>(IdQuery, false, obj, retorno, colunas));
            }
            catch (Exception ex)
            {
                string mensagem = ex.Message;
                if (ex.GetType() == typeof(AggregateException))
                {
                    AggregateException ae = (AggregateException)ex;
                    List<string> lMsg = new List<string>();
                    for (int i = 0; i < ae.InnerExceptions.Count; i++)
                    {
                        lMsg.Add(ae.InnerExceptions[i].Message);
                    }
                    mensagem = string.Join("\n", lMsg);
                }
                else if (ex.InnerException != null)
                {
                    // Outside AggregateException, one level of inner message is appended.
                    mensagem = ex.Message + "\n" + ex.InnerException.Message;
                }

                Internals.PoolConexoes.FecharTudo();
                Webservice.SalvarQuery(new Tuple<string, string, JObject, List<object[]>>(IdQuery, mensagem, obj, new List<object[]>()));
            }
        }

        /// <summary>
        /// JSON integers come back as Int64 and are narrowed to Int32 so they match int parameters
        /// in the method lookup: 5 becomes long 5, then int 5. A value outside int range makes
        /// Convert.ToInt32 throw OverflowException. Strings, doubles and booleans pass through
        /// unchanged.
        /// </summary>
        private object ConverteTipo(JToken x)
        {
            object param = x.ToObject<object>();
            if (param == null)
            { return null; }
            if (param.GetType() == typeof(Int64))
            {
                param = Convert.ToInt32(param);
            }
            return param;
        }
        private IEnumerable<object[]> ExecutaMetodo(JObject x, bool retornaValor)
        {
            string nomeMetodo = x["Metodo"].ToString();
            List<object> listParametros = new List<object>();
            List<Type> listTipos = new List<Type>();

            if (x.ContainsKey("Parametros"))
            {
                foreach (var item in x["Parametros"])
                {
                    object param = ConverteTipo(item);
                    // A null argument is looked up as object, so the target method must declare
                    // object at that position.
                    Type tipoParam = (param == null ? typeof(object) : param.GetType());
                    listParametros.Add(param);
                    listTipos.Add(tipoParam);
                }
            }

            // GetMethod matches the exact parameter types collected above.
            MethodInfo metodo = tipo.GetMethod(nomeMetodo, listTipos.ToArray());
            dynamic retorno = metodo.Invoke(instance, listParametros.ToArray());

            if (retornaValor)
            {
                List<object[]> retorno2 = new List<object[]>();
                int totalLinhas = 0;
                // The limit is checked after adding, so with Limit 3 at most three rows are kept,
                // and a Limit of 0 still keeps one row.
                foreach (var item in retorno)
                {
                    retorno2.Add(item);
                    totalLinhas++;
                    if (totalLinhas >= this.Total)
                    { break; }
                }
                return retorno2;
            }
            return null;

        }

        private IEnumerable<object[]> ProcessaPipeline()
        {
            // "Pipeline" is read without a presence check, and results of these calls are
            // discarded.
            foreach (var el in obj["Pipeline"])
            {
                ExecutaMetodo((JObject)el, false);
            }

            return ExecutaMetodo((JObject)obj["Saida"], true);
        }
    }
}

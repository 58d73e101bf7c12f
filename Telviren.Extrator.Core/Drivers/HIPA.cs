/*
 * Reads records from a remote forms API as JSON. HIPA looks up a form by name in the list from
 * Webservice_old.GetHipas and returns a HIPAForm holding the shared token and the form ID.
 * HIPAForm builds request URLs from BaseUrl and pages through results lazily, and GetAsObject
 * turns each record into an array ordered by the form's metadata aliases. Page size, page cap,
 * filters and extra slots must be set before enumeration starts.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Telviren.Extrator.Core.Lib;
using Newtonsoft.Json;
using System.Transactions;
using Newtonsoft.Json.Linq;
using System.Web;
using Flurl.Util;

namespace Telviren.Extrator.Core.Drivers
{
    public class HIPA
    {

        /// <summary>
        /// Matches NOME ignoring case through ToUpper, takes the first match and throws when none
        /// matches.
        /// </summary>
        public HIPAForm GetHipa(string nome)
        {
            var token = Webservice_old.GetHipas();

            var tokendefault = token["token"];
            var form = ((JArray)token["forms"]).FirstOrDefault(x => x["NOME"].ToString().ToUpper() == nome.ToUpper());
            if (form == null)
            {
                throw new Exception("Cadastro '" + nome + "' não encontrado");
            }
            var hipaId = form["ID"].ToString();
            return new HIPAForm(tokendefault, hipaId);


        }
    }

    public class HIPAForm
    {
        JToken token;
        string hipaId;
        /// <summary>
        /// max is sent as the page size on every request; maxPages caps how many pages Paginate
        /// requests.
        /// </summary>
        int max = 20000;
        int maxPages = int.MaxValue;

        int totalRecords = 0;

        int extraFields = 0;

        string filters = null;

        public void SetExtraFields(int extra)
        {
            extraFields = extra;
        }


        public HIPAForm(JToken token, string id)
        {
            this.token = token;
            this.hipaId = id;
        }

        // HIPA_URL aponta a API de formulários para outro endereço (termina em "/").
        private static string BaseUrl => string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HIPA_URL")) ? "https://v2.formsapi.example/" : Environment.GetEnvironmentVariable("HIPA_URL");

        public void SetPageSize(int size)
        {
            max = size;
        }

        /// <summary>
        /// Returns the metadata aliases in their original order; that order fixes the column order
        /// of GetAsObject.
        /// </summary>
        public string[] GetMetaData()
        {
            JsonAPI Rest = new JsonAPI();


            var returnCollection = Rest.Get($"{BaseUrl}api/form/etlgetdata/{hipaId}.json?_apitoken={token}&metadata=1", null);
            return ((JArray)((JObject)returnCollection)["metadata"]).Select(z => ((JObject)z)["alias"].ToString()).ToArray();
        }

        /// <summary>
        /// Because this is an iterator, the metadata request runs on the first MoveNext, not at the
        /// call. Each record becomes an array with one slot per alias plus extraFields trailing
        /// null slots; an alias absent from a record gives null.
        /// </summary>
        public IEnumerable<object[]> GetAsObject()
        {
            var metaDados = GetMetaData();
            var results = Paginate($"{BaseUrl}api/form/etlgetdata/{hipaId}.json?_apitoken={token}");

            List<object[]> listoffields = new List<object[]>();

            foreach (var item in results)
            {
                object[] field = new object[metaDados.Length + extraFields];

                for (int i = 0; i < metaDados.Length; i++)
                {
                    string columnName = metaDados[i];
                    object columnValue = item.ContainsKey(columnName) ? item[columnName].ToObject<object>() : null;
                    field[i] = columnValue;
                }
                yield return field;
            }


        }

        /// <summary>
        /// With rawData false, the URL ends in a bare "&amp;" before the page parameters are
        /// appended.
        /// </summary>
        public IEnumerable<JObject> GetRawData(bool rawData = true)
        {
            JsonAPI Rest = new JsonAPI();
            string sufix = rawData ? "&rawdata=1" : "";
            return Paginate($"{BaseUrl}api/form/data/{hipaId}.json?_apitoken={token}&{sufix}");
        }

        public void SetFilters(string filter)
        {
            filters = filter;
        }

        public void MaxPages(int pages)
        {
            maxPages = pages;
        }

        /// <summary>
        /// Total pages are recomputed from each response: 45000 records at 20000 per page gives
        /// Ceiling(2.25) = 3, capped by maxPages. Zero records still costs one request and then
        /// ends the loop. Filters are URL-encoded and resent on every page, and totalRecords keeps
        /// the last reported count.
        /// </summary>
        public IEnumerable<JObject> Paginate(string url)
        {


            int page = 1;
            var totalpages = 1;
            while (page <= totalpages)
            {

                string filterParam = "";

                if (!string.IsNullOrEmpty(filters))
                {

                    filterParam = "&filtros=" + HttpUtility.UrlEncode(filters);

                }


                JObject response = (JObject)new JsonAPI().Get($"{url}{filterParam}&pagina={page}&max={max}", page == 1 ? $"Buscando página {page}" : $"Buscando página {page} de {totalpages}");
                totalRecords = response["records"].ToObject<int>();

                int maxpaginas = (int)Math.Ceiling((double)totalRecords / max);
                totalpages = Math.Min(maxPages, maxpaginas);

                var array_data = (JArray)response["data"];



                foreach (JObject item in array_data)
                {
                    yield return item;
                }

                page++;
            }


        }
    }

}

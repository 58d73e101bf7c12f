/*
 * Wraps a DbDataReader as a row source that yields one object array per record, with optional
 * conversion of numeric columns to decimal and optional caching of the rows read. Every read goes
 * through Row(), which closes the reader once it runs out of records. ToList and GetEnumerator
 * both read through Row(), and once the cache list exists both return it instead of reading.
 * Without a cache, the first full enumeration uses up the reader and marks it closed. A later
 * enumeration then calls the reopen delegate and yields the rows of the Iterador it returns.
 */
using System.Collections;
using System.Data.Common;
using System.Globalization;

using Telviren.Extrator.Core.Lib;

namespace Telviren.Extrator.Core.Drivers
{
    public class Iterador: IEnumerable<object[]>
    {
        /// <summary>
        /// Set by ToList or by a cached enumeration. Once it is non-null, every enumeration and
        /// every ToList call return this list instead of the reader.
        /// </summary>
        private List<object[]> _cache;
        private DbDataReader dr;
        /// <summary>
        /// Set only after an uncached enumeration has read the reader to its end. It makes the next
        /// uncached enumeration go through reopen.
        /// </summary>
        private bool fechado;
        public void NotHandleNumber(){
            this.convertDecimal = false;
        }
        public void HandleNumber(){
            this.convertDecimal = true;
        }
        /// <summary>
        /// Called only by an uncached enumeration after the reader is used up. The rows of the
        /// Iterador it returns are yielded in place of the closed reader.
        /// </summary>
        private Func<Iterador> reopen = null;
        /// <summary>
        /// Defaults to true, so enumeration streams rows without keeping them unless UseCache is
        /// called first.
        /// </summary>
        private bool _notUseCache = true;
        private bool convertDecimal = false;

        public Iterador(DbDataReader dr, Func<Iterador> reopen){
            this.dr = dr;
            this.reopen = reopen;
        }

        /// <summary>
        /// Reads the next record and passes the reader itself to map. This path ignores the cache
        /// and the numeric conversion. It returns null at the end, after closing the reader.
        /// </summary>
        public T Row<T>(dlg_map_t<T> map) where T: class{
            if(!dr.Read()){
                dr.Close();
                return null;
            }
            return map(dr);
        }

        public object[] Row(){
            // Holds the index of the column being converted, so the wrapped error can name it. It
            // stays empty if the failure happens in Read itself.
            string atual = "";
            try{
                if(!dr.Read()){
                    dr.Close();
                    return null;
                }
                var l = new object[dr.FieldCount];
                for(var q = 0; q < dr.FieldCount; q++){
                    atual = q.ToString();
                    // The type name is lowercased and matched by substring, so names such as
                    // "bigint" or "double precision" also select the numeric path.
                    var tipo = dr.GetDataTypeName(q).ToLower();
                    if(this.convertDecimal){
                        if(
                            tipo.Contains("int") ||
                            tipo.Contains("decimal") ||
                            tipo.Contains("numeric") ||
                            tipo.Contains("number") ||
                            tipo.Contains("float") ||
                            tipo.Contains("double") ||
                            tipo.Contains("real")
                        ){
                            try{
                                // The value is read as text first and parsed with the invariant
                                // culture, so "12.50" becomes 12.50m whatever the machine's locale
                                // is.
                                var dd = dr.GetString(q);
                                l[q] = Convert.ToDecimal(dd, CultureInfo.InvariantCulture);
                            }catch{
                                // Provedores que não leem números como texto (MySqlConnector): converte o valor.
                                try{
                                    l[q] = Convert.ToDecimal(dr[q], CultureInfo.InvariantCulture);
                                }catch{
                                    // When both conversions fail the raw value is kept. For
                                    // example, a null numeric column stays DBNull.Value.
                                    l[q] = dr[q];
                                }
                            }
                        }else{
                            l[q] = dr[q];
                        }
                    }else{
                        l[q] = dr[q];
                    }
                }
                
                return l;
            }catch(Exception e){
                // Every failure is rethrown with the column index in front, as in "3 Iterador Row:
                // ...". The original exception is not attached as the inner exception.
                throw new Exception(atual + " Iterador Row: " + e.Message);
            } 
        }
        public void NotUseCache(){
            _notUseCache = true;
        }
        public void UseCache(){
            _notUseCache = false;
        }

        public void Limpar(){
            dr.Close();
        }

        /// <summary>
        /// Reads only the records the reader still has and logs progress every 2,500 rows.
        /// </summary>
        public List<object[]> ToList(){
            if(_cache != null) return _cache;
            var q = 0;
            _cache = new List<object[]>();
            object[] l = null;
            while((l = this.Row()) != null){
                q++;
                _cache.Add(l);
                if (q % 2500 == 0){
                    Log.Info("Carregado " + q.ToString("N0") + " linhas.");
                }
            }
            return _cache;
        }

        public IEnumerator<object[]> GetEnumerator()
        {
            if(_cache != null){
                foreach(var i in _cache){
                    yield return i;
                }
            }else if(_notUseCache){
                if(fechado){
                    // The reader is already used up, so a fresh Iterador from reopen supplies the
                    // rows.
                    var rr = reopen();
                    foreach(var o in rr){
                        yield return o;
                    }
                }else{
                    object[] l = null;
                    while((l = this.Row()) != null){
                        yield return l;
                    }
                    fechado = true;
                }
            }else{
                // In cache mode the list is assigned first and filled as each row is yielded.
                _cache = new List<object[]>();
                object[] l = null;
                while((l = this.Row()) != null){
                    _cache.Add(l);
                    yield return l;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

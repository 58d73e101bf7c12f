using System.Reflection;
using System.Text.RegularExpressions;

namespace Telviren.Extrator.Core.Lib
{
    /// <summary>
    /// Delta com chaves sobre a extração inteira (sem campo de data): o mesmo snapshot e os mesmos
    /// comandos Oracle do TemporalDelta. Novas chaves são inseridas, linhas alteradas atualizadas por
    /// MERGE e chaves que não vêm mais na extração excluídas.
    /// </summary>
    public class Delta : TemporalDelta
    {
        private readonly string Modo;
        private bool _singleDelta = true;

        public Delta(IEnumerable<object[]> lista, string[] chaves, string modo, Drivers.OracleDB dest, string tabela, string delete)
            : base(lista, chaves, null, dest, tabela, delete, DateTime.MinValue, DateTime.MaxValue)
        {
            Modo = modo;
        }

        /// <summary>
        /// Um snapshot por modo de carga; sem esta chamada um só snapshot serve a todos os modos.
        /// </summary>
        public void NoSingleDelta() => _singleDelta = false;

        /// <summary>
        /// Quando as alterações passam de maxalteracoes e da taxa das linhas extraídas, roda a carga clássica.
        /// </summary>
        public void SetUpdateLimit(double taxa, int maxalteracoes)
        {
            _taxaAlteracoes = taxa;
            _maxAlteracoes = maxalteracoes;
        }

        public void DisableUpdate() => _permitirUpdate = false;

        private protected override string ArquivoDelta() => GetDeltaFile(_singleDelta ? "" : Modo, CustomPrefix);

        private static string PastaDelta()
        {
            string deltaRoot = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Delta");
            Directory.CreateDirectory(deltaRoot);
            return deltaRoot;
        }

        private static string NomeModo(string modo) => (modo ?? "").ToLowerInvariant().Replace(":", "");

        /// <summary>
        /// Caminho do snapshot deste ETL para o modo; apaga os snapshots antigos da mesma raiz.
        /// </summary>
        public static new string GetDeltaFile(string modo, string custom = "")
        {
            string fileRoot = Path.Combine(PastaDelta(), "d" + custom + Webservice_old.GetEtlID() + "_" + NomeModo(modo) + "_");
            string targetFile = fileRoot + DeltaUtils.ComputeSha256Hash(Webservice_old.GetDll()) + ".pb.gz";
            LimparPasta(fileRoot, targetFile);
            return targetFile;
        }

        /// <summary>
        /// Bytes dos snapshots deste ETL que uma carga no modo usa (o do modo e o único,
        /// d{custom}{etl}__); qualquer falha conta 0.
        /// </summary>
        public static new long GetDeltaSize(string modo)
        {
            try
            {
                var nome = new Regex(@"^d(.*\D)?" + Webservice_old.GetEtlID() + "_(" + Regex.Escape(NomeModo(modo)) + ")?_");
                return Directory.GetFiles(PastaDelta(), "d*.pb.gz")
                    .Where(x => nome.IsMatch(Path.GetFileName(x)))
                    .Sum(x => new FileInfo(x).Length);
            }
            catch { return 0; }
        }
    }
}

namespace Telviren.Extrator.Core.Internals
{
    /// <summary>
    /// Driver de banco guardado no PoolConexoes (fechado por FecharTudo) e lido pelo QueryBackend.
    /// </summary>
    public interface DatabaseDriver
    {
        void Desconectar();
        IEnumerable<object> GetNomesColunas();
    }
}

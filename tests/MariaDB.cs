/*
 * Provides helpers for the test MariaDB: running statements, reading rows as object arrays, and
 * recreating a three-row products table. Tests read that table back through drivers and scripts.
 * Each call opens and closes its own connection.
 */
using MySqlConnector;

namespace Telviren.Extrator.Tests;

/// <summary>
/// O MariaDB que tests/servicos.sh inicia (127.0.0.1:3306, banco e usuário "telviren").
/// </summary>
public static class MariaDB
{
    public const string Conexao = "Server=127.0.0.1;Port=3306;Database=telviren;User=telviren;Password=telviren;";
    public const string ConexaoOdbc = "Driver={MariaDB Unicode};Server=127.0.0.1;Port=3306;Database=telviren;User=telviren;Password=telviren;";

    public static void Executar(string sql)
    {
        using var con = new MySqlConnection(Conexao);
        con.Open();
        new MySqlCommand(sql, con).ExecuteNonQuery();
    }

    public static List<object[]> Linhas(string sql)
    {
        using var con = new MySqlConnection(Conexao);
        con.Open();
        using var r = new MySqlCommand(sql, con).ExecuteReader();
        var l = new List<object[]>();
        // GetValues fills one array per row, with FieldCount entries in column order.
        while (r.Read()) { var v = new object[r.FieldCount]; r.GetValues(v); l.Add(v); }
        return l;
    }

    public static void Produtos(string tabela)
    {
        // Dropping first makes each run start from the same rows: 1 Arroz, 2 Feijão with a NULL
        // criado, and 3 Café.
        Executar($"DROP TABLE IF EXISTS {tabela}; CREATE TABLE {tabela} (id INT PRIMARY KEY, nome VARCHAR(50), valor DECIMAL(10,2), criado DATETIME);"
            + $"INSERT INTO {tabela} VALUES (1,'Arroz',10.50,'2024-01-02 03:04:05'),(2,'Feijão',7.25,NULL),(3,'Café',18.90,'2024-03-01 00:00:00');");
    }
}

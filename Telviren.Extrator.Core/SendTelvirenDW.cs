/*
 * Writes a row sequence to a temporary Parquet file, uploads it and then asks the server to load
 * it into the target table. Any extra fields are added to the driver's schema before writing, the
 * written row count is added to the connection pool counter, and the upload result's Id identifies
 * the file in the load call. The temporary file is deleted on any failure; on success its path is
 * returned and the caller decides whether to delete it.
 */
using System;
using System.Collections.Generic;
using Telviren.Extrator.Core;
using Telviren.Extrator.Core.Drivers;
using Telviren.Extrator.Core.Internals;
using Telviren.Extrator.Core.Lib;
using Parquet.Schema;

public class SendTelvirenDW
{
    public static string Inserir(IEnumerable<object[]> dados, string tabela, string[] chaves, bool delta, string delete, String tabelaReal, List<DataField> extraFields = null)
    {
        Log.Info("Gerando pacote de dados.");

        var filePath = System.IO.Path.GetTempFileName();

        var driver = new Telviren.Extrator.Core.Drivers.ParquetDriver(filePath);

        // Extra fields must be registered before Write so the Parquet schema includes them;
        // RunDelta uses this to append its OP column.
        if (extraFields != null)
        {
            foreach (var field in extraFields)
            {
                driver.AddExtraField(field);
            }
        }

        // The rows are enumerated only here, so a lazy sequence runs its own checks during Write,
        // and an exception it throws removes the temporary file before being rethrown.
        try { driver.Write(dados); }
        catch
        {
            System.IO.File.Delete(filePath);
            throw;
        }

        var totalRows = driver.TotalRows;

        PoolConexoes.AddRows(totalRows);

        try
        {
            // Key names are joined with commas, for example ["ID","LOJA"] becomes "ID,LOJA", and
            // null keys become an empty string.
            ParquetUploadResult uploadResult = Telviren.Extrator.Core.Drivers.OracleParquet.Upload(Webservice_old.GetSerial(), Webservice_old.GetEtlID().ToString(), tabela, filePath, totalRows, delta, chaves == null ? "" : string.Join(",", chaves),tabelaReal);
            if (!string.IsNullOrEmpty(uploadResult.Error))
            {
                throw new Exception(uploadResult.Error);
            }

            Telviren.Extrator.Core.Drivers.OracleParquet.SendParquetToDatabase(Webservice_old.GetSerial(), uploadResult.Id, delete, delta);
            return filePath;
        }
        catch (Exception ex)
        {
            if (System.IO.File.Exists(filePath))
            {
                System.IO.File.Delete(filePath);
            }
            throw new Exception(ex.Message);
        }
    }
}

using Microsoft.CodeAnalysis.Scripting;

using System.Text.Json.Serialization;

namespace Telviren.Extrator.Core.Models;

public class ExtratorModelProgramacao
{
    /// <summary>
    /// DT = Diária
    /// DS = Semanal
    /// DM = Mensal
    /// DA = Anual
    /// SE = Segundos
    /// MI = Minutos 
    /// HO = Horas
    /// DX = Points
    /// ME = Métrica
    /// EV = Evento
    /// 
    /// Prioridades
    /// MX = Prioridade Máxima
    /// NR = Prioridade Normal
    /// ME = Prioridade Menor
    /// RC = Realtime Conditional Realtime
    /// 
    /// Parametros adicionais
    /// _LASTORDER_ = Ultimo Valor da Query
    /// _TIMEEXEC_ = Ultima Execução em formato 'yyyy-MM-dd HH:mm:ss'
    /// </summary>
    public string? Tipo { get; set; }
    public int Valor { get; set; }
    public String? Parametro { get; set; }
    /// <summary>
    /// Pai refers back to the ExtratorModel that owns this schedule, so each schedule can reach its
    /// job.
    /// </summary>
    public ExtratorModel? Pai { get; set; }
    /// <summary>
    /// Only code inside this assembly can set UltimoTick; it starts at 0 until a run has been
    /// recorded.
    /// </summary>
    public long UltimoTick { get; internal set; } = 0;
    public Boolean Prioritario { get; set; }
    public DateTime? IniciarEm { get; set; }
    public DateTime? UltimaExecucao { get; set; }
}

/// <summary>
/// Modelo completo para todos os Programacoes da Gestão no GQM
/// Utilizado de modo JSON para intercambio de informações no WebService
/// </summary>
public class ModeloWebService
{
    /// <summary>
    /// Both flags default to false, so a payload that omits them reads as no error and logging
    /// enabled.
    /// </summary>
    public Boolean NaoSalvarLog { get; set; } = false;
    public Boolean Erro { get; set; } = false;
    public List<ExtratorModel>? Lista { get; set; }
    public string? Sistema { get; set; }
    public string? Mensagem { get; set; }
}

/// <summary>
/// Modelo que será lido no WEBSERVICE para popular o Modelo de Programacao
/// </summary>
public class ExtratorModel
{
    public Int32 ID { get; set; }
    public string? Lang { get; set; }
    public string? Descricao { get; set; }
    public string? Source { get; set; }
    public string? DLL { get; set; }
    public Boolean Realtime { get; set; }
    public List<ExtratorModelProgramacao>? Programacoes { get; set; }

    /// <summary>
    /// Codigo is settable only inside this assembly, so web service callers never supply the
    /// compiled script.
    /// </summary>
    public Script<object>? Codigo { get; internal set; }
}

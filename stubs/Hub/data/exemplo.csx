// Extrator de exemplo: lê o CSV exemplo.csv da pasta de dados do hub e registra o que leu.
void Processar(string parametro)
{
    var csv = new CSV("%DATA%/exemplo.csv");
    csv.Delimitador(";");
    csv.IgnorarLinhaNome(true);
    csv.SetarNumero(2, "0,00");
    var linhas = csv.Carregar().ToList();
    Log.Info("Exemplo (" + parametro + ") leu " + linhas.Count + " linhas, total " + linhas.Sum(l => (double)l[2]));
}

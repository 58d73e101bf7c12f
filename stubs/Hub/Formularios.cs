// STAND-IN (stub) da API de formulários lida pelo HIPA: registros de data/formularios.json,
// paginados por "pagina" e "max" e filtrados por "filtros" (um objeto JSON campo → valor). Parte de stubs/Hub.
using System.Text.Json.Nodes;

static class Formularios
{
    public static void Mapear(WebApplication app, Func<JsonNode> dados)
    {
        IResult Pagina(string id, HttpRequest req)
        {
            var form = dados()[id.Replace(".json", "")];
            if (form == null) return Results.NotFound();
            if (req.Query["metadata"] == "1")
                return Results.Json(new { metadata = form["metadata"].AsArray().Select(a => new { alias = a.ToString() }) });
            var registros = form["registros"].AsArray().Select(r => r.AsObject()).ToList();
            if (!string.IsNullOrEmpty(req.Query["filtros"]))
                foreach (var f in JsonNode.Parse(req.Query["filtros"]).AsObject())
                    registros = registros.Where(r => r[f.Key]?.ToString() == f.Value?.ToString()).ToList();
            int max = int.Parse(req.Query["max"]), pagina = int.Parse(req.Query["pagina"]);
            return Results.Json(new { records = registros.Count, data = registros.Skip((pagina - 1) * max).Take(max) });
        }
        app.MapGet("/api/form/etlgetdata/{id}", (string id, HttpRequest req) => Pagina(id, req));
        app.MapGet("/api/form/data/{id}", (string id, HttpRequest req) => Pagina(id, req));
    }
}

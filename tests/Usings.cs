global using Xunit;

// Os testes mexem em estado estático (Webservice_old, Log): rodam um de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

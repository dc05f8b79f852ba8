// Stand-in for the maker's online service, the Aldavel API that ObdeBex calls through
// src/Platform/Api/AldavelApiClient.cs (browser sign-in, licence activation,
// releases, diagnostics upload). Run it on this machine only:
//   dotnet run --project stubs/AldavelApi -- --urls http://127.0.0.1:PORT
// Licence activation always refuses: this stand-in never issues a licence certificate.

await AldavelApi.AldavelApiServer.Build(args).RunAsync();

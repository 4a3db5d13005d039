// RemoteBox: a stand-in of the remote storage HTTP API that RemoteFileSystemDriver,
// RemoteAccessControlService and RemoteFileSystemMetadataService call. Not the real service.
// Start: dotnet run --project stubs/RemoteBox -- --urls http://127.0.0.1:5080 [--data <folder>]
RemoteBox.RemoteBoxApp.Build(args).Run();

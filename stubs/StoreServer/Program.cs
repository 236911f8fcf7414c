// A stand-in for the store server: see StoreServer.cs.
CalriRen.Stubs.StoreServer.Create(args).Run();

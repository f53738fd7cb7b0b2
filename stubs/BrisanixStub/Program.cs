// A stand-in for the Brisanix service: it answers ZalbeVo's two calls on this machine only.
var app = WebApplication.Create(args);
BrisanixStub.BrisanixService.Map(app);
// Without --urls it listens on this machine only, at the address the README gives.
app.Run(app.Configuration["urls"] ?? "http://127.0.0.1:5080");

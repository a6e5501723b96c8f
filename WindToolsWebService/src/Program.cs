/*
 * Builds the web service. The device library's objects (logging, polling, connection manager,
 * indexer and parameter manager) are created here once, and those instances are registered as
 * singletons so the controllers share them. The controllers are then registered, the endpoint
 * groups and the attribute-marked handlers are mapped, and device enumeration starts before the
 * host serves requests.
 */
using Common.Tools;
using Common.Tools.Background;
using JcaController.Communication;
using JcaController.LoggingInterface;
using JcaController.Parameters;
using WindToolsService.Common;
using WindToolsWebService;
using WindToolsWebService.Controllers;
using WindToolsWebService.Modules;

var builder = WebApplication.CreateBuilder(args);

// The device library's services; one object graph shared by every controller.
var logProvider = new SerilogProvider();
var pollFactory = new BackgroundPollFactory();
// A missing ExpectedTcpDevices section gives an empty list. The same list object goes to the
// connection manager and is registered at 520.
var expectedTcpDevices = builder.Configuration.GetSection("ExpectedTcpDevices").Get<List<TcpDeviceConnectionInfo>>() ?? new List<TcpDeviceConnectionInfo>();
var deviceConnectionManager = new DeviceConnectionManager(expectedTcpDevices);
var deviceIndexer = new DeviceIndexer(deviceConnectionManager);
var parameterManager = new ParameterManager(deviceIndexer, pollFactory);

builder.Services.AddSingleton<ILogProvider>(logProvider);
builder.Services.AddSingleton<IBackgroundPollFactory>(pollFactory);
builder.Services.AddSingleton<IDeviceConnectionManager>(deviceConnectionManager);
builder.Services.AddSingleton<IDeviceIndexer>(deviceIndexer);
builder.Services.AddSingleton<IParameterManager>(parameterManager);
builder.Services.AddSingleton(parameterManager.GetSetEngine);
// The container builds WorkerFactory itself, filling its constructor from the registrations above.
builder.Services.AddSingleton<IWorkerFactory, WorkerFactory>();
// A missing LogListenerPort setting gives 0.
builder.Services.AddSingleton<ILogListener>(new UdpLogListener(builder.Configuration.GetValue<int>("LogListenerPort")));
builder.Services.AddSingleton(expectedTcpDevices);
builder.Services.AddSingleton<VersionInfo>();

// Each controller is a single instance for the app's lifetime, so the state it holds is shared by
// every request: the current configuration, device and bulk locks, and bulk download keys.
builder.Services.AddSingleton<IPagesController, PagesController>();
builder.Services.AddSingleton<IConfigurationController, ConfigurationController>();
builder.Services.AddSingleton<IDeviceConnectionManagerController, DeviceConnectionManagerController>();
builder.Services.AddSingleton<IDeviceOperationsController, DeviceOperationsController>();
builder.Services.AddSingleton<IParametersController, ParametersController>();
builder.Services.AddSingleton<IFileOperationsController, FileOperationsController>();
builder.Services.AddSingleton<IReprogrammingController, ReprogrammingController>();
builder.Services.AddSingleton<ITerminalAccessController, TerminalAccessController>();
builder.Services.AddSingleton<ILogListenerController, LogListenerController>();
builder.Services.AddSingleton<IBulkOperationsController, BulkOperationsController>();

var app = builder.Build();

app.UsePagesEndpoint();
app.UseConfigurationEndpoint();
app.UseDeviceConnectionEndpoint();
app.UseFileOperationEndpoint();
app.UseParametersEndPoint();
app.UseReprogramEndPoint();
app.UseTerminalAccessEndpoint();
app.UseBulkOperationsEndpoint();
// Adds a route under /api-v1/ for every public static method marked with WindToolsMethodAttribute.
app.MapWindToolsMethods();

// Start device enumeration with the stored serial and TCP settings.
deviceConnectionManager.Start();
// Resolving this here creates the pages controller before the first request. Both status calls run
// at startup, and their results are discarded.
var pagesController = app.Services.GetRequiredService<IPagesController>();
pagesController.GetSerialEnumerationStatus();
pagesController.GetTcpEnumerationStatus();

// Blocks until the host shuts down.
app.Run();

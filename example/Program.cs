using System;
using RalsaNo;

// Brings the backend up, triggers each station id given on the command line, then takes it down.
SM_Backend backend = new SM_Backend();
Console.WriteLine("create=" + backend.cs_sm_backend_create());
Console.WriteLine("registercallback=" + backend.cs_sm_backend_registercallback());
Console.WriteLine("bringup=" + backend.cs_sm_backend_bringup());
foreach (string station_id in args)
{
    Console.WriteLine("trigger=" + backend.cs_sm_backend_trigger(int.Parse(station_id)));
}
Console.WriteLine("shutdown=" + backend.cs_sm_backend_shutdown());
Console.WriteLine("destroy=" + backend.cs_sm_backend_destroy());

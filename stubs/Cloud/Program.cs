// Stand-in cloud: a small in-memory replacement for the booth's cloud API, which is a server this
// machine can't have. It serves the routes the booth's API clients call (pairing, sign-out,
// heartbeat, today's events, event sync, media upload/confirm/speed test, media variants, transform
// failures, AI-video states, shares, health) and the presigned storage PUT/GET their URLs point at.
// It keeps what it is sent in memory and answers from that. A few /dashboard routes do what the
// web dashboard does (issue a pair code, create or change an event, run an "AI" variant of a photo,
// turn capture on, ask a booth to show its guest screens).
// It answers as for an unpaid booth: 402 on the paid routes and the trial watermark on. Only a
// test's own call to CloudState.SetPaid on the in-process app makes it paid; no route, setting or
// start option does.
// Start:  dotnet run --project stubs/Cloud -- --urls http://127.0.0.1:5080
// Booth:  SYSAVAN_Api__BaseUrl=http://127.0.0.1:5080/
using SysaVan.Cloud.StandIn;

StandInCloud.Build(args).Run();

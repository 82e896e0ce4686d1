/*
 * Carries the printer, CUPS request id and spool state of a job.
 */
namespace Ralvirix.Print.Agent;

public sealed record PrintResult(
    string PrinterName,
    string SpoolJobId,
    string SpoolState);

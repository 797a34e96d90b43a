/*
 * Names three modules with explicit values 0, 1 and 2.
 */
namespace FendaRio.Core.Licensing;

public enum SmileModule
{
    Forms = 0,
    Aesthetics = 1,
    Ceph = 2,
}

/*
 * Three dataset buckets whose implicit values run 0 to 2 in declaration order.
 */
namespace VisualLabelling.Core.Export;

public enum DatasetSplit
{
    Train,
    Val,
    Test,
}

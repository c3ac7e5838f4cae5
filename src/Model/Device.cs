/*
 * Row of the Device table: a numeric key and a settings string.
 */
namespace AlroLin.Model;

public class Device
{
    public int ID { get; set; }
    public string? ConnectionString { get; set; }
}

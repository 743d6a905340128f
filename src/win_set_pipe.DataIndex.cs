namespace OBLELIX
{
    public partial class PipeClassWindow
    {
        /// <summary>
        /// Pipe items must hold at least this many data slots before the pipe data below is read
        /// or written: one past the highest pipe address of the grid catalog (501).
        /// </summary>
        const int CAL_RESULT_COUNT = 502;

        /// <summary>
        /// Data slots of a Newtonian pipe item that follow its pipe class: class, size and
        /// schedule as picked, the inside diameter and roughness the calculation reads (122/123,
        /// as PipeCatalogHelper writes them), the displayed diameter (17) and the derived diameter
        /// (361), and the copies of class and size the calculation takes at its start (115/116).
        /// </summary>
        enum prli
        {
            PipeClass = 10,
            PipeNominalSize = 11,
            PipeSchedule = 12,
            PipeInsideDiameter1 = 17,
            PipeInsideDiameter = 122,
            PipeRoughness = 123,
            MaterialCheck = 115,
            AuthenticCheck = 116,
            PipeInsideDiameter2 = 361,
        }

        /// <summary>Non-Newtonian pipe items keep the pipe data in the same slots.</summary>
        enum prnn
        {
            PipeClass = prli.PipeClass,
            PipeNominalSize = prli.PipeNominalSize,
            PipeSchedule = prli.PipeSchedule,
        }
    }
}

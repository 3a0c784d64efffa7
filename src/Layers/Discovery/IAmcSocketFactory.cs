namespace Ixdalin.Net.Amc.Communications.Layers.Discovery
{
/// <summary>
/// Interface defines methods to create instance of <see cref="IAmcSocket"/>.
/// </summary>
internal interface IAmcSocketFactory
    {
        /// <summary>
        /// Creates a <see cref="IAmcSocket"/>.
        /// </summary>
        /// <returns>An instance of <see cref="IAmcSocket"/>.</returns>
        IAmcSocket Create();
    }
}

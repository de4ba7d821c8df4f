namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>weather_sync：0 晴、1 风、2 雨、3 雪。</summary>
public class WeatherSyncDto
{
    public int Weather { get; set; }
}

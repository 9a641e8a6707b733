/// <summary>
/// Settings of the transition ("glue") screen shown while a scene loads; scripts set them before
/// SceneLoad.Load.
/// </summary>
public static class GlueScreen
{
    public static int glue_conf_s { get; set; }
}

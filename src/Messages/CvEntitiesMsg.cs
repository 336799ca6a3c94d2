/*
 * Numbered from 0; CLIENT_GROUP is an alias, equal to APP_CLIENT_GROUP (4).
 */
namespace CvEntitiesMsg
{
    public enum EntityType
    {
        ClientLocalSmartFolder,
        APP_CLIENT,
        APPLICATION,
        APP_GROUPS,
        APP_CLIENT_GROUP,
        WORKFLOW,
        SUBCLIENT,
        MusageMsgContentTypeEmail,
        EvMessageContentTypeEmail,
        CLIENT_GROUP = APP_CLIENT_GROUP
    }
}

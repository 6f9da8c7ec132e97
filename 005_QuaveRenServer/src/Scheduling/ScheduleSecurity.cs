namespace QuaveRen.Server.Scheduling
{
    public enum ScheduleSecurity
    {
        Public,
        Role,
        Private
    }
}

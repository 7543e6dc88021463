namespace AionDropTracker.Services
{
}

/*
 * Create, read, update and delete for runtimes. The result of GetByIdAsync is nullable, unlike
 * that of CreateAsync.
 */
namespace TeldaNor.Core.Runtimes;

public interface IRuntimeService
{
    Task<List<Runtime>> ListAsync();

    Task<Runtime?> GetByIdAsync(Guid id);

    Task<Runtime> CreateAsync(Runtime runtime);

    Task UpdateAsync(Runtime runtime);

    Task DeleteAsync(Guid id);
}

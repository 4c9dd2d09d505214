// Stand-in for nopCommerce's Nop.Data: an in-memory table instead of a database.
using Nop.Core;

namespace Nop.Data;

/// <summary>Repository of entities</summary>
public interface IRepository<T> where T : BaseEntity
{
    IQueryable<T> Table { get; }
    Task InsertAsync(T entity);
}

/// <summary>In-memory repository</summary>
public class MemoryRepository<T> : IRepository<T> where T : BaseEntity
{
    private readonly List<T> _entities = new();

    public IQueryable<T> Table
    {
        get { lock (_entities) return _entities.ToList().AsQueryable(); }
    }

    public Task InsertAsync(T entity)
    {
        lock (_entities)
        {
            entity.Id = _entities.Count + 1;
            _entities.Add(entity);
        }
        return Task.CompletedTask;
    }
}

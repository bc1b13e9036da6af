using System;
using System.Collections.Generic;
using System.Linq;

namespace HarePoint.WorkflowManagement.Lists
{
  /// <summary>
  /// Caches lists and fields of a list.
  /// </summary>
  /// <remarks>
  /// Use this class instead of SharePointListService and SharePointListsCollectionService when you don't need to change data in the SharePoint list,
  /// but rather do read only.
  /// </remarks>
  public class ListAndFieldCached
  {
    protected IEnumerable<SharePointListBasic> _lists;

    protected readonly ISharePointListsCollectionService _listsCollectionService;

    protected readonly ISharePointListService _listService;

    protected Dictionary<Guid, IEnumerable<SharePointColumnBasic>> _fields = new Dictionary<Guid, IEnumerable<SharePointColumnBasic>>();

    /// <summary>
    /// Initializes a new instance of the <see cref="ListAndFieldCached" /> class.
    /// </summary>
    public ListAndFieldCached()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ListAndFieldCached" /> class.
    /// </summary>
    /// <param name="service">The <see cref="ISharePointSiteService" /> instance.</param>
    /// <exception cref="ArgumentNullException"><paramref name="service"/> is null.</exception>
    public ListAndFieldCached(ISharePointSiteService service)
    {
      if (service == null)
      {
        throw new ArgumentNullException(nameof(service));
      }

      this._listsCollectionService = service.GetListsCollectionService();
      this._listService = service.GetListService();
    }

    /// <summary>
    /// Gets the lists.
    /// </summary>
    public IEnumerable<SharePointListBasic> Lists
    {
      get
      {
        this.LoadLists();
        return this._lists;
      }
    }

    /// <summary>
    /// Returns a list with a specified id.
    /// </summary>
    /// <param name="id">The id of the list to get.</param>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException">The list is not found in the site.</exception>
    public SharePointListBasic GetListById(Guid id)
    {
      this.LoadLists();

      return this._lists.Single(l => l.Id == id);
    }

    /// <summary>
    /// Returns a list with a specified title.
    /// </summary>
    /// <param name="title">The title of the list to get.</param>
    /// <returns></returns>
    public SharePointListBasic GetListByTitle(string title)
    {
      this.LoadLists();

      return this._lists.Single(l => l.Title.Equals(title, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Try get list by title.
    /// </summary>
    /// <param name="title">Title of the list to find.</param>
    /// <param name="list">Result list.</param>
    /// <returns>Returns true if list is found and output parameter is set. Returns false if list is not found and result is set to null.</returns>
    public bool TryGetListByTitle(string title, out SharePointListBasic list)
    {
      this.LoadLists();

      list = this._lists.SingleOrDefault(l => l.Title.Equals(title, StringComparison.OrdinalIgnoreCase));

      return list != null;
    }

    public bool ContainsList(Guid id)
    {
      this.LoadLists();

      return this._lists.Any(l => l.Id == id);
    }

    public bool ContainsList(string title)
    {
      this.LoadLists();

      return this._lists.Any(l => l.Title.Equals(title, StringComparison.OrdinalIgnoreCase));
    }

    public IEnumerable<SharePointColumnBasic> GetFieldsByListId(Guid id)
    {
      if (this._listService != null && !this._fields.ContainsKey(id))
      {
        this._fields.Add(id, this._listService.GetFieldsBasic(id));
      }

      return this._fields[id];
    }

    protected void LoadLists()
    {
      if (this._listsCollectionService != null && this._lists == null)
      {
        this._lists = this._listsCollectionService.GetListsBasic();
      }
    }
  }
}

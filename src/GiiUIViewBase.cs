/*
 * Base for the UI screens: GiiUIController calls Initialize once after instantiation and
 * SetActiveUI each time the screen is shown, and subclasses react through the virtual hooks.
 */
using UnityEngine;

public class GiiUIViewBase : MonoBehaviour
{
    public GiiUIController _controller;

    protected GameObject _gameObject;
    
    public void Initialize(GiiUIController controller, GameObject gameObject)
    {
        _controller = controller;
        _gameObject = gameObject;
        OnInitialize();
    }

    public void ChangeUI(string name)
    {
        _controller.OnChangeUI(name);
    }

    public void SetActiveUI()
    {
        OnActiveUI();
    }

    protected virtual void OnInitialize() 
    { 
    }

    protected virtual void OnActiveUI()
    {
    }

    /// <summary>
    /// By default a screen reports no menu under the point.
    /// </summary>
    public virtual bool IsHitMenu(Vector2 position)
    {
        return false;
    }
}

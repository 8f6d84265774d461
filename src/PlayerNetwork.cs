/*
 * Per-player networked behaviour: only the owning client reads input, moves its transform and may
 * change a shared test number, and every client logs that number whenever it changes.
 */
using UnityEngine;
using Unity.Netcode;
using UnityEngine.InputSystem;

public class PlayerNetwork : NetworkBehaviour
{
    NetworkVariable<int> randomNumber = new NetworkVariable<int>(1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

    public override void OnNetworkSpawn()
    {
        randomNumber.OnValueChanged += (int previousValue, int newValue) =>
        {
            Debug.Log(OwnerClientId + "; randomNumber:" + randomNumber.Value);
        };

        // Non-owners lose their PlayerInput, so only the owner's devices drive this object.
        if(!IsOwner) Destroy(gameObject.GetComponent<PlayerInput>());
    }

    private void Update()
    {
        if (!IsOwner) return;

        if (Input.GetKeyDown(KeyCode.T))
        {
            // The integer Random.Range excludes its maximum, so values run from 0 to 99.
            randomNumber.Value = Random.Range(0, 100);
        }

        transform.position += _moveDir * moveSpeed * Time.deltaTime;
    }

    [SerializeField] private float moveSpeed = 3f;
    Vector3 _moveDir = new Vector3(0, 0, 0f);

    public void OnMove(InputAction.CallbackContext callback)
    {
        Vector2 input = callback.ReadValue<Vector2>();

        // The Vector2 becomes (x, y, 0), so movement happens on the X/Y plane; input (1, 0) at
        // moveSpeed 3 moves 3 units per second along x.
        _moveDir = input;
    }
}

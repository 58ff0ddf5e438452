/*
 * Plays the Animator object's AudioSource whenever the attached animator state is entered.
 */
using UnityEngine;

public class AudioPlayer : StateMachineBehaviour
{
	override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		AudioSource audioSource = animator.GetComponent<AudioSource>();
		audioSource.Play();
	}
}

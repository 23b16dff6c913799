-- chapter 4
dialogue = {
  { speaker = "sabine", text = "Who are you?" },
  { speaker = "bryan", text = "A friend of your father." },
}

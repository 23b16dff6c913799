-- chapter 3
dialogue = {
  { speaker = "sabine", text = "Do you hear that?" },
  { speaker = "bryan", text = "It is only the wind." },
}
